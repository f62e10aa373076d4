/*
 * Turns a list of check rows into a plain-text report. The report starts with a header holding the
 * machine name and the current local time, then a one-line summary of counts. After that comes one
 * section per group, in the order Groups.Order gives. Rows are matched to sections by exact group
 * name, so a row whose Group is not in that order is left out of the body, though Summary still
 * counts it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace PcCheck
{
    internal static class Report
    {
        public static string StatusText(St s)
        {
            // Any status other than Ok, Warn or Bad maps to an empty string, and Build then drops
            // the bracketed label for that row.
            switch (s)
            {
                case St.Ok: return "정상";
                case St.Warn: return "주의";
                case St.Bad: return "경고";
                default: return "";
            }
        }

        public static string Build(List<Row> rows)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PC 점검 보고서 — " + Environment.MachineName + " — " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(Summary(rows));

            foreach (string g in Groups.Order)
            {
                List<Row> grp = rows.Where(r => r.Group == g).ToList();
                // Groups with no rows are skipped so no empty heading is written.
                if (grp.Count == 0) continue;
                sb.AppendLine();
                sb.AppendLine("■ " + g);
                foreach (Row r in grp)
                {
                    string st = StatusText(r.Status);
                    sb.AppendLine("  " + r.Item + " : " + r.Value + (st.Length > 0 ? "  [" + st + "]" : ""));
                    if (r.Details != null)
                    {
                        // Details are split on the platform newline and each piece is indented one
                        // level deeper than its item line.
                        foreach (string dln in r.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
                            sb.AppendLine("      " + dln);
                    }
                }
            }
            return sb.ToString();
        }

        public static string Summary(List<Row> rows)
        {
            int bad = rows.Count(r => r.Status == St.Bad);
            int warn = rows.Count(r => r.Status == St.Warn);
            // With no Bad and no Warn rows, which includes an empty list, a fixed no-problem line
            // is returned; otherwise both counts are printed, e.g. 2 Bad and 0 Warn shows 2 and 0.
            if (bad == 0 && warn == 0) return "결과: 문제 없음";
            return "결과: 경고 " + bad + "건, 주의 " + warn + "건";
        }
    }
}
