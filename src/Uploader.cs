// Placeholder until the Uploader issue lands: no server is configured, and the members that
// would talk to one throw NotImplementedException.
using System;
using System.Collections.Generic;

namespace PcCheck
{
    internal static class Uploader
    {
        public static event Action NameChanged;
        public static string Url, RejectedUrl, ServerName, PendingName;
        public static bool NameUnsupported;
        public static long PollOkTicks, PollFailTicks;
        public static bool Configured { get { return Url != null; } }
        public static void LoadConfig() { }
        public static string ApiUrl(string path) { return null; }
        public static string Send(List<Row> rows) { throw new NotImplementedException(); }
        public static string CleanName(string name) { throw new NotImplementedException(); }
        public static void SetName(string name) { throw new NotImplementedException(); }
        public static bool IsPeRamDisk() { return false; }
    }
}
