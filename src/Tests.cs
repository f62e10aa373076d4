// Placeholder until the test issues land: every test throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PcCheck
{
    internal static class Tests
    {
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Disk(DiskTarget target, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
