using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcCheck
{
    public class CpuTests
    {
        [Fact]
        public void QuickRunGivesTheRowsAndNoErrorsOnASoundCpu()
        {
            var said = new List<string>();
            List<Row> rows = Tests.Cpu(2, (p, m) => said.Add(m), CancellationToken.None);
            Assert.All(rows, r => Assert.Equal(Groups.Test, r.Group));
            Assert.Equal("CPU 부하 테스트", rows[0].Item);
            Assert.StartsWith("정상", rows[0].Value);
            Assert.Contains("정수 점수", rows[0].Details);
            Assert.StartsWith("오류 없음", rows.Single(r => r.Item == "  계산 정확도").Value);
            Assert.Contains(rows, r => r.Item == "  클럭 (부하 중)");
            Assert.Contains(rows, r => r.Item == "  온도 (부하 중)");
            Assert.Contains(said, m => m.Contains("모든 코어 (2/2초"));
        }

        [Fact]
        public void AWrongResultOnOneThreadIsCountedForThatThreadAndKind()
        {
            int last = Environment.ProcessorCount - 1;
            List<Row> rows = Tests.Cpu(2, null, CancellationToken.None, (i, k, v) => i == last && k == 1 ? v ^ 1 : v);
            Row acc = rows.Single(r => r.Item == "  계산 정확도");
            Assert.Equal(St.Bad, acc.Status);
            Assert.Contains("실수", acc.Value);
            Assert.Contains("논리 CPU " + last + ": 실수 ", acc.Details);
            Assert.DoesNotContain("정수 ", acc.Details);
            Assert.Equal(St.Bad, rows[0].Status);
            Assert.StartsWith("계산 오류", rows[0].Value);
        }

        [Fact]
        public void AStoppedRunIsMarkedStopped()
        {
            var cts = new CancellationTokenSource();
            List<Row> rows = Tests.Cpu(180, (p, m) => { if (m.Contains("한 코어씩")) cts.Cancel(); }, cts.Token);
            Assert.StartsWith("중지됨", rows[0].Value);
            Assert.Equal(St.Info, rows[0].Status);
            Assert.Equal(St.Info, rows.Single(r => r.Item == "  계산 정확도").Status);
            Assert.Contains(rows, r => r.Item == "  한 코어씩 (최고 부스트)");
        }

        [Fact]
        public void OverheatStopsOnlyAfterTenSecondsAtTheLimit()
        {
            var temps = new List<double> { 70, 99, 100, 100, 100, 100, 100, 100, 100, 100, 100 };
            Assert.False(Tests.CpuOverheat(temps, 100));   // 9 s at the limit
            temps.Add(101);
            Assert.True(Tests.CpuOverheat(temps, 100));
            temps[6] = double.NaN;                          // a missed reading breaks the run
            Assert.False(Tests.CpuOverheat(temps, 100));
        }

        [Fact]
        public void RaptorLakeMicrocodeBelowTheFixWarns()
        {
            // "Update Revision": the loaded revision 0x12B in the upper four bytes.
            var update = new byte[] { 0, 0, 0, 0, 0x2B, 0x01, 0, 0 };
            Row r = CpuInfo.MicrocodeRow("CPU", "13th Gen Intel(R) Core(TM) i7-13700K ", "Intel64 Family 6 Model 183 Stepping 1", update);
            Assert.Equal(St.Warn, r.Status);
            Assert.StartsWith("0x12B", r.Value);
        }
    }
}
