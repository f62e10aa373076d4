/*
 * Bundles replaceable delegates (a two-string starter, an EventWaitHandle factory, two actions)
 * with four integer timing defaults.
 */
using System;
using System.Threading;

namespace PcCheck
{
    internal sealed class HandoffOps
    {
        public Func<string, string, IStartedProcess> Start;
        public Func<string, EventWaitHandle> NewEvent;
        public Action EnterStandby, LeaveStandby;
        public int StartedMs = 120000, ReadyMs = 60000, KillWaitMs = 10000, SliceMs = 500;
    }
}
