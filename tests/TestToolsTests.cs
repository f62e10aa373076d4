using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Xunit;

namespace PcCheck
{
    // Against the download host of the server stand-in that stubs/run.sh starts (PCC_SERVER_DATA).
    public class TestToolsTests
    {
        static string Sha(byte[] b) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }

        [Fact]
        public void PrepareDownloadsWithProgressAndRefusesAWrongHashOrAMissingFile()
        {
            string file = "pcc-test-" + Guid.NewGuid().ToString("N") + ".exe";
            var good = new byte[600 * 1024];
            new Random(1).NextBytes(good);
            var tool = new TestTools.Tool { Group = "테스트", Name = "테스트 도구", File = file, Sha = Sha(good) };
            var missing = Assert.Throws<WebException>(() => TestTools.Prepare(tool, null));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);

            string served = Path.Combine(Environment.GetEnvironmentVariable("PCC_SERVER_DATA"), "dl", "tools", file);
            try
            {
                File.WriteAllBytes(served, good.Take(good.Length - 1).ToArray());
                var bad = Assert.Throws<InvalidDataException>(() => TestTools.Prepare(tool, null));
                Assert.Contains("해시", bad.Message);
                Assert.False(File.Exists(Path.Combine(TestTools.Dir, file)));

                File.WriteAllBytes(served, good);
                long last = 0;
                string path = TestTools.Prepare(tool, (got, total) => last = got);
                Assert.Equal(good.Length, last);
                Assert.Equal(good, File.ReadAllBytes(path));
            }
            finally { File.Delete(served); }
        }
    }
}
