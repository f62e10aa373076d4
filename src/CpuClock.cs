using System;
using System.Linq;
using System.Diagnostics;

namespace PcCheck {
internal class CpuClock : IDisposable {
    // '% Processor Performance' = 현재 클럭 / 정격 기본 클럭 × 100. 기본 클럭만 한 번
    // 알면 여기서 순간 클럭을 조용히 읽을 수 있다. 전력 한도·발열로 눌린 클럭도 잡힌다.
    private PerformanceCounter perf;

    public bool Ok { get { return perf != null && BaseMHz > 0; } }
    public double BaseMHz = double.NaN;    // 정격 기본 클럭 MHz. '% Processor Performance' 기준 클럭 — 못 읽으면 NaN

    public CpuClock() {
        try {
            using (var baseCounter = new PerformanceCounter("Processor Information", "Processor Frequency", "_Total"))
                BaseMHz = baseCounter.NextValue();
            perf = new PerformanceCounter("Processor Information", "% Processor Performance", "_Total");
            perf.NextValue();                                  // 첫 값은 버린다
        } catch { Dispose(); }
        // Written as !(x > 0) so a NaN or zero base clock both fall through to WMI.
        if (!(BaseMHz > 0))                                   // 카운터가 기본 클럭을 못 내면 WMI로 — 배율 계산에 필요하다
            try { BaseMHz = Checks.Num(Checks.Wmi("SELECT MaxClockSpeed FROM Win32_Processor").First(), "MaxClockSpeed"); } catch { }
    }

    /// <summary>현재 클럭 MHz. 못 읽으면 NaN.</summary>
    public double Read() {
        if (!Ok) return double.NaN;
        // The counter is a percentage of BaseMHz. For example, 85 with a 3600 MHz base gives 3060
        // MHz, and 130 gives 4680 MHz, above base. A counter that reads 0 (as where it is not
        // kept) is no reading.
        try { float p = perf.NextValue(); return p > 0 ? p / 100 * BaseMHz : double.NaN; }
        catch { return double.NaN; }
    }

    public void Dispose() { if (perf != null) { perf.Dispose(); perf = null; } }
}
}
