// Placeholder until the Remote issue lands: every member throws NotImplementedException.
using System;

namespace PcCheck
{
    internal static class Remote
    {
        public static bool IsInstalled() { throw new NotImplementedException(); }
        public static string CurrentServer() { throw new NotImplementedException(); }
        public static string GetId() { throw new NotImplementedException(); }
        public static string OtherServer() { throw new NotImplementedException(); }
        public static string Setup(Action<int, string> progress, bool launch) { throw new NotImplementedException(); }
    }
}
