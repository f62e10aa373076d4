using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcCheck
{
    public class NetStabilityTests
    {
        [Fact]
        public void PingsGatewayAndInternetHostOfTheNamespace()
        {
            var seen = new List<int>();
            List<Row> rows = Tests.NetStability(2, (p, m) => seen.Add(p), CancellationToken.None);
            Assert.Equal(new[] { 50, 100 }, seen);
            Assert.Equal("네트워크 안정성 (2초)", rows[0].Item);
            Assert.Equal("끊김 없음", rows[0].Value);
            Assert.Equal("  공유기 (" + Checks.DefaultGateway() + ")", rows[1].Item);
            Assert.Equal("  인터넷 (" + Checks.InternetHost + ")", rows[2].Item);
            Assert.All(rows, r => Assert.Equal(St.Ok, r.Status));
            Assert.All(rows, r => Assert.Equal(Groups.Test, r.Group));
        }

        // The gateway namespace of stubs/run.sh (10.200.0.1) gets a test-owned "internet" address that
        // goes away after the first second, so other tests keep the real one.
        [Fact]
        public void InternetHostTakenDownMidRunIsAnInternetDrop()
        {
            const string host = "10.200.1.210";
            Ip("addr add " + host + "/32 dev lo");
            try
            {
                List<Row> rows = Tests.NetStability(4, "10.200.0.1", host,
                    (p, m) => { if (p == 25) Ip("addr del " + host + "/32 dev lo"); }, CancellationToken.None);
                Assert.Equal("인터넷 구간 끊김·손실 (공유기까지는 정상) — 회선·통신사 확인", rows[0].Value);
                Assert.Equal(St.Warn, rows[0].Status);
                Assert.Equal(St.Ok, rows[1].Status);
                Assert.EndsWith("손실 3/4 · 끊김 1회", rows[2].Value);
                Assert.Equal("끊김 (시작 후 몇 초째)" + Environment.NewLine + "2~4초 (3초)", rows[2].Details);
            }
            finally { Ip("addr del " + host + "/32 dev lo"); }
        }

        static void Ip(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ip", "-n pcc-gw " + args) { UseShellExecute = false, RedirectStandardError = true }))
                p.WaitForExit();
        }

        static List<long?> Ms(params long?[] ms) { return ms.ToList(); }

        [Fact]
        public void GatewayLossIsALanDrop()
        {
            List<Row> rows = Tests.StabilityRows("10.0.0.1", Ms(1, null, 2, 1), "8.8.8.8", Ms(20, null, 20, 20), 4);
            Assert.Equal("공유기·내부망 구간 끊김·손실 — 랜선·Wi-Fi·공유기 확인", rows[0].Value);
            Assert.Equal("평균 1 ms · 최대 2 ms · 손실 1/4", rows[1].Value);
            Assert.Null(rows[1].Details);   // one lost second is a loss, not a drop
            Assert.Equal(St.Warn, rows[1].Status);
        }

        [Fact]
        public void SlowAverageWarnsWithoutLoss()
        {
            List<Row> rows = Tests.StabilityRows("10.0.0.1", Ms(11, 12, 11), "8.8.8.8", Ms(20, 20, 20), 3);
            Assert.Equal(St.Warn, rows[1].Status);
            Assert.Equal(St.Ok, rows[2].Status);
            Assert.Equal("끊김 없음 · 지연이 큼", rows[0].Value);
        }

        // A spike is a reply over three times the threshold; one in twenty replies is still fine.
        [Fact]
        public void SpikesWarnAboveOneInTwenty()
        {
            var calm = Enumerable.Repeat((long?)20, 19).Concat(new long?[] { 350 }).ToList();
            var rough = Enumerable.Repeat((long?)20, 18).Concat(new long?[] { 350, 400 }).ToList();
            Assert.Equal(St.Ok, Tests.StabilityRows("10.0.0.1", Ms(Enumerable.Repeat((long?)1, 20).ToArray()), "8.8.8.8", calm, 20)[2].Status);
            Row r = Tests.StabilityRows("10.0.0.1", Ms(Enumerable.Repeat((long?)1, 20).ToArray()), "8.8.8.8", rough, 20)[2];
            Assert.Equal(St.Warn, r.Status);
            Assert.Equal("평균 56 ms · 최대 400 ms · 튐 2회 · 손실 0/20", r.Value);
        }

        [Fact]
        public void NoGatewayOrNoReplyIsBad()
        {
            List<Row> rows = Tests.StabilityRows(null, Ms(null, null), "8.8.8.8", Ms(null, null), 2);
            Assert.Equal("기본 게이트웨이 없음", rows[0].Value);
            Assert.All(rows, r => Assert.Equal(St.Bad, r.Status));
            Assert.Equal("응답 없음 (2회 모두 실패)", rows[2].Value);
        }
    }
}
