namespace PcCheck {
/// <summary>테스트 직전 CPU 한 차례 측정값.</summary>
internal class CpuSample { public double Sec; public double Score; public double ClockMHz = double.NaN, TempC = double.NaN; }
}
