using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace PcCheck
{
    public class MemoryTests
    {
        [Fact]
        public unsafe void CompareFindsAMismatchPlantedAfterTheFill()
        {
            var buf = new ulong[4096];
            var where = new List<string>();
            fixed (ulong* p = buf)
            {
                for (int k = 0; k < MemTest.Patterns.Length; k++)
                {
                    MemTest.Fill(p, buf.Length, k, 12345);
                    Assert.Equal(0, MemTest.Compare(p, buf.Length, k, 12345, 0, where));
                }
                p[100] ^= 0x10;
                Assert.Equal(1, MemTest.Compare(p, buf.Length, 3, 12345, 4096, where));
            }
            Assert.Single(where);
            Assert.StartsWith("오프셋 0x1320 · 패턴 난수 · ", where[0]);
            Assert.EndsWith("(비트 0000000000000010)", where[0]);
        }

        [Fact]
        public void StopRequestedBeforeTheFillTestsNothingAndSaysSo()
        {
            using (var cts = new CancellationTokenSource())
            {
                List<Row> rows = Tests.Memory((pct, msg) => cts.Cancel(), cts.Token);
                Assert.Equal("오류 없음 — 0 MB 중 일부 검사 (중지됨)", rows[0].Value);
                Assert.Equal(St.Info, rows[0].Status);
                Assert.StartsWith("0/4 ", rows.Find(r => r.Item == "  패스").Value);
            }
        }
    }
}
