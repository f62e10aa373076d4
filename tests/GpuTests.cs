using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // The GPU test and the PCIe check draw with the renderer stand-in and read the nvidia-smi
    // stand-in from a machine folder of their own (one class, so the GL runs take turns).
    public class GpuTests
    {
        const string Card = "name = NVIDIA GeForce GTX 1050\ntemperature.gpu = 38 | 71\ntemperature.slowdown = 97\n"
            + "power.draw = 6 | 72\npower.limit = 75\nclocks.gr = 139 | 1784\nclocks.max.gr = 1911\nclocks.mem = 405 | 3504\n"
            + "clocks.max.mem = 3504\nutilization.gpu = 0 | 99\nfan.speed = 0 | 46\npcie.link.gen.current = 1 | 3\n"
            + "pcie.link.gen.max = 3\npcie.link.gen.hostmax = 3\npcie.link.width.current = 16 | 8\npcie.link.width.max = 16\n"
            + "memory.total = 2048\nmemory.used = 212\nbar1.total = 256\nvbios_version = 86.07.22.00.50\npstate = P8 | P0\n"
            + "clocks_throttle_reasons.active = 0x0 | 0x4\n";

        static List<Row> OnMachine(string device, Func<List<Row>> run)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pcc-gpu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (device != null) File.WriteAllText(Path.Combine(dir, "nvidia-gpu.txt"), device);
            string old = Environment.GetEnvironmentVariable("PCC_MACHINE");
            Environment.SetEnvironmentVariable("PCC_MACHINE", dir);
            try { return run(); }
            finally { Environment.SetEnvironmentVariable("PCC_MACHINE", old); Directory.Delete(dir, true); }
        }

        [Fact]
        public void GpuTestRendersAndReadsTheCardUnderLoad()
        {
            var rows = OnMachine(Card, () => Tests.Gpu(3, null, CancellationToken.None));
            Assert.Equal("그래픽카드 테스트", rows[0].Item);
            Assert.All(rows, r => Assert.Equal(Groups.Test, r.Group));
            Assert.Contains(rows, r => r.Item == "  렌더링 정확도" && r.Status == St.Ok);
            Assert.Contains(rows, r => r.Item == "  온도 (부하 중)" && r.Value.Contains("최고 71°C (nvidia-smi, 한계 97°C)"));
            Assert.Contains(rows, r => r.Item == "  드라이버 오류 (테스트 중)");
        }

        [Fact]
        public void GlFailureBeforeTheLoadIsItsOwnRow()
        {
            var gl = new GlStress(1f) { VramSecs = 1, VramBudgetMB = 64, ComputeMs = 1000, VramUsedMB = () => throw new InvalidOperationException("읽기 실패") };
            var rows = Tests.GpuRun(gl, 2, null, null, (p, m) => { }, CancellationToken.None);
            var only = Assert.Single(rows);
            Assert.Equal("실행 못 함 — 읽기 실패", only.Value);
            Assert.Equal(St.Warn, only.Status);
        }

        [Fact]
        public void ComputeSamplesAreJudgedApartFromMemoryAndPulseSamples()
        {
            var all = new List<GpuSample>();
            for (int s = 1; s <= 30; s++) all.Add(new GpuSample { Sec = s, Fps = 25, Phase = 0 });
            for (int s = 31; s <= 35; s++) all.Add(new GpuSample { Sec = s, Fps = 12, Phase = 1 });
            for (int s = 36; s <= 41; s++) all.Add(new GpuSample { Sec = s, Fps = s % 2 == 0 ? 25 : 0, Phase = 2 });
            var gl = new GlStress(1f) { ComputeMs = 30000, MemoryMs = 5000, MemChecks = 5 };
            var issues = new List<KeyValuePair<St, string>>();
            var rows = Tests.GpuLoadRows(Groups.Test, all, gl, 90, null, false, issues);
            Assert.Contains(rows, r => r.Item == "  성능 유지" && r.Value.StartsWith("초반 25.0 → 후반 25.0 FPS") && r.Status == St.Ok);
            Assert.Contains(rows, r => r.Item == "  메모리 집중 부하" && r.Value.StartsWith("5초 · 평균 12.0 FPS"));
            Assert.Contains(rows, r => r.Item == "  부하 반복 (전력 급변)" && r.Value.StartsWith("6초"));
        }

        [Fact]
        public void PcieCheckFindsTheLinkNarrowedUnderLoad()
        {
            var row = Assert.Single(OnMachine(Card, () => Tests.PcieLoad(2, null, CancellationToken.None)));
            Assert.Equal("  부하 중 PCIe 연결", row.Item);
            Assert.StartsWith("PCIe Gen3 x8 · 그래픽카드 최대 Gen3 x16 · 메인보드 최대 Gen3 · 연결 폭이 x16가 아닌 x8로 좁음", row.Value);
            Assert.Equal(St.Warn, row.Status);
        }

        [Fact]
        public void PcieCheckWithoutNvidiaCannotMeasure()
        {
            var row = Assert.Single(OnMachine(null, () => Tests.PcieLoad(2, null, CancellationToken.None)));
            Assert.StartsWith("측정 불가", row.Value);
            Assert.Equal(St.Info, row.Status);
        }

        [Fact]
        public void PcieSpeedBelowMaximumUnderLoadIsAWarning()
        {
            var max = new GpuSensors.Snapshot { Source = "nvidia-smi", PcieGenMax = 4, PcieWidthMax = 16, PcieGenHostMax = 4 };
            Row row = Tests.PcieRow(max, 1, 16, null, "");
            Assert.Equal(St.Warn, row.Status);
            Assert.Contains("부하 중에도 속도 Gen1 — 최대 Gen4보다 낮음", row.Value);
        }
    }
}
