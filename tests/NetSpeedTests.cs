using System;
using System.IO;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // Against the server stand-in that stubs/run.sh starts (PCC_SERVER_KEY).
    public class NetSpeedTests : IDisposable
    {
        readonly string ini = Path.Combine(Path.GetTempPath(), "pcc-speed-" + Guid.NewGuid().ToString("N") + ".ini");
        public void Dispose() { File.Delete(ini); Uploader.LoadConfig(ini, false); }

        [Fact]
        public void MeasuresDownloadAndUploadAgainstTheServerOrSaysThereIsNone()
        {
            Uploader.LoadConfig(ini, false);
            var none = Tests.NetSpeed(null, CancellationToken.None);
            Assert.Contains("서버 설정 없음", Assert.Single(none).Value);

            File.WriteAllText(ini, "apikey=" + Environment.GetEnvironmentVariable("PCC_SERVER_KEY"));
            Uploader.LoadConfig(ini, false);
            int last = -1;
            var rows = Tests.NetSpeed((p, m) => last = p, CancellationToken.None);
            Assert.Equal(new[] { "다운로드 속도", "업로드 속도" }, rows.ConvertAll(r => r.Item).ToArray());
            foreach (var r in rows)
            {
                Assert.Equal(Groups.Test, r.Group);
                Assert.Matches(@"^[0-9.]+ Mbps$", r.Value);
                Assert.Matches(@"^[0-9.]+ MB · [0-9.]+초 · 서버 remote\.helpdesk\.example$", r.Details);
            }
            Assert.InRange(last, 50, 100);
        }
    }
}
