using System.Collections.Generic;

namespace PcCheck {
    // ===========================================================
    //  GPU-Temperatur und Anzeige: Ergebnis mit Status, Grund und Zeilen
    // ===========================================================
    internal class GpuThermal { public St Status = St.Ok; public string Reason = ""; public List<Row> Rows = new List<Row>(); }
}
