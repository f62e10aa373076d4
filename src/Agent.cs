// Placeholder until the Agent issue lands: Start does nothing, the rest throw.
using System;

namespace PcCheck
{
    internal static class Agent
    {
        public static void Start() { }
        public static void RunBlocking() { throw new NotImplementedException(); }
        public static void EnterStandby() { throw new NotImplementedException(); }
        public static void LeaveStandby() { throw new NotImplementedException(); }
    }
}
