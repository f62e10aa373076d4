namespace PcCheck
{
    /// <summary>
    /// A row's status. The order matters: Checks compares statuses, so Ok &lt; Warn &lt; Bad.
    /// </summary>
    internal enum St { Ok, Info, Warn, Bad }
}
