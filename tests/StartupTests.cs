using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace PcCheck
{
    // On the machine's registry that stubs/run.sh names (MONO_REGISTRY_PATH).
    public class StartupTests
    {
        [Fact]
        public void ListsDisablesEnablesAndDeletesARunEntry()
        {
            string name = "PccTest" + Guid.NewGuid().ToString("N");
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                key.SetValue(name, "\"C:\\Program Files\\Pcc Test\\t.exe\" /min");
            Func<Startup.Item> find = () => Startup.List().SingleOrDefault(i => i.Name == name);
            var it = find();
            Assert.True(it.Enabled);
            Assert.True(it.NeedsAdmin);
            Assert.Equal("레지스트리 · 모든 사용자", it.Where);
            Assert.Equal(@"C:\Program Files\Pcc Test\t.exe", Startup.TargetPath(it));
            Startup.SetEnabled(it, false);
            Assert.False(find().Enabled);
            Startup.SetEnabled(it, true);
            Assert.True(find().Enabled);
            Startup.Delete(it);
            Assert.Null(find());
        }
    }
}
