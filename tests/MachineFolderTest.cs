using System;
using System.IO;

namespace PcCheck
{
    // A stand-in machine folder of the test's own, named by PCC_MACHINE while the test runs and
    // removed after it; the run's own machine is named again afterwards.
    public abstract class MachineFolderTest : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "pcc-machine-" + Guid.NewGuid().ToString("N"));
        readonly string oldMachine = Environment.GetEnvironmentVariable("PCC_MACHINE");

        protected MachineFolderTest()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("PCC_MACHINE", dir);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("PCC_MACHINE", oldMachine); Directory.Delete(dir, true); }
    }
}
