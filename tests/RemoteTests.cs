using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace PcCheck
{
    public class RemoteTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "pcc-remote-" + Guid.NewGuid().ToString("N"));
        readonly string oldRoot = Environment.GetEnvironmentVariable("SystemRoot"), oldPf = Environment.GetEnvironmentVariable("ProgramFiles");
        string Options { get { return Path.Combine(root, "Windows/ServiceProfiles/LocalService/AppData/Roaming/RustDesk/config/RustDesk2.toml"); } }

        public RemoteTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "Windows/Temp"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(root, "Windows"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "Program Files"));
            // The installer that the download host serves, put where TestTools keeps its downloads.
            Directory.CreateDirectory(TestTools.Dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Remote.Installer.File), Path.Combine(TestTools.Dir, Remote.Installer.File), true);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SystemRoot", oldRoot);
            Environment.SetEnvironmentVariable("ProgramFiles", oldPf);
            try { Directory.Delete(root, true); } catch { }
        }

        static int RemoteMode(params string[] args)
        {
            var main = typeof(Row).Assembly.GetType("PcCheck.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (int)main.Invoke(null, new object[] { args });
        }

        void Register(string server)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Options));
            File.WriteAllText(Options, "rendezvous_server = ''\n\n[options]\ncustom-rendezvous-server = '" + server + "'\n");
        }

        [Fact]
        public void RemoteModeInstallsRegistersAndSetsAPasswordNeverShown()
        {
            string result = Path.Combine(root, "result.txt");
            Assert.False(Remote.IsInstalled());
            Assert.Equal(0, RemoteMode("/remote", result));
            string text = File.ReadAllText(result);
            Assert.Contains("완료", text);
            Assert.True(Remote.IsInstalled());
            Assert.Equal(Remote.Server, Remote.CurrentServer());
            Assert.Null(Remote.OtherServer());
            Assert.Matches("^[0-9]{9}$", Remote.GetId());
            Assert.Contains("ID " + Remote.GetId(), text);
            string state = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Options), "RustDesk.toml"));
            Assert.Matches("^[A-Za-z0-9]{16}$", Remote.Password);
            Assert.DoesNotContain(Remote.Password, state + text);
            Assert.Contains("service = 'running'", state);
        }

        [Fact]
        public void AnotherServerIsNamedAndRefusedWithoutForce()
        {
            Assert.Equal("", Remote.CurrentServer());
            Assert.Null(Remote.OtherServer());
            Register(Remote.Server + ":21116");
            Assert.Null(Remote.OtherServer());
            Register("portal.helpdesk.example:21116");
            Assert.Equal("portal.helpdesk.example", Remote.OtherServer());

            string result = Path.Combine(root, "result.txt");
            Assert.Equal(1, RemoteMode("/remote", result));
            Assert.Contains("다른 서버(portal.helpdesk.example)", File.ReadAllText(result));
            Assert.False(Remote.IsInstalled());
            Assert.Equal(0, RemoteMode("/remote", result, "/force"));
            Assert.Equal(Remote.Server, Remote.CurrentServer());
        }
    }
}
