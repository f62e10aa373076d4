using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PcCheck {
    // ===========================================================
    //  GPU-Temperatur und Anzeige: Ergebnis mit Status, Grund und Zeilen
    // ===========================================================
    internal class GpuThermal { public St Status = St.Ok; public string Reason = ""; public List<Row> Rows = new List<Row>(); }
}
