using System;
using System.IO;
using Xunit;

namespace PcCheck
{
    // On the stand-in Windows folder that stubs/run.sh names (SystemRoot, PCC_MACHINE).
    public class SecureTests
    {
        [Fact]
        public void ToolsComeFromTheSystemFolderAndLaunchPassesTheArguments()
        {
            string sys = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32");
            Assert.Equal(sys, Secure.SystemDir);
            Assert.Equal(Path.Combine(sys, "mmc.exe"), Secure.Tool("mmc.exe"));
            string log = Path.Combine(Environment.GetEnvironmentVariable("PCC_MACHINE"), "started.log");
            string msc = Secure.Tool("eventvwr.msc"), mark = "/l:" + Guid.NewGuid().ToString("N");
            using (var p = Secure.Launch(Secure.Tool("mmc.exe"), "\"" + msc + "\" " + mark, null)) Assert.True(p.WaitForExit(10000));
            string[] lines = File.ReadAllLines(log);
            Assert.EndsWith("mmc.exe [" + msc + "] [" + mark + "]", lines[lines.Length - 1]);
            Assert.Throws<System.ComponentModel.Win32Exception>(() => Secure.Launch(Secure.Tool("none.exe"), "", null));
        }
    }
}
