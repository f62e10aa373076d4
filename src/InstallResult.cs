/*
 * Carries the outcome of an install-copy update as plain public fields.
 */
using System.IO;

namespace PcCheck
{
    // 설치본 갱신 결과.
    internal sealed class InstallResult
    {
        public string Code;
        public string Dst;
        public string Old;
        public FileStream Lock;
        public bool Replaced;
    }
}
