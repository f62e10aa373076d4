// Placeholder until the CPU issue lands: the rows are unknown (null) and the workload names
// are plain numbers.
namespace PcCheck
{
    internal static class CpuInfo
    {
        internal static Row MicrocodeRow(string group) { return null; }
        internal static Row PowerPlanRow(string group) { return null; }
    }

    internal static class CpuWorkloads
    {
        internal static readonly string[] Names = { "1", "2", "3", "4", "5" };
    }
}
