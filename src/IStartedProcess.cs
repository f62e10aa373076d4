using System.Threading;

namespace PcCheck
{
    /// <summary>
    /// A process started for the handoff: its id, a handle signalled when it exits, and a way to
    /// end it.
    /// </summary>
    internal interface IStartedProcess
    {
        int Pid { get; }
        WaitHandle Exited { get; }
        void Kill();
        bool WaitExit(int ms);
    }
}
