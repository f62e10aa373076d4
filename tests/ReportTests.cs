using System;
using System.Collections.Generic;
using Xunit;

namespace PcCheck
{
    public class ReportTests
    {
        [Fact]
        public void BuildPrintsGroupsInOrderWithTagsAndIndentedDetails()
        {
            var rows = new List<Row>
            {
                new Row(Groups.Net, "게이트웨이", "3 ms", St.Warn) { Details = "첫 줄" + Environment.NewLine + "둘째 줄" },
                new Row(Groups.Sys, "운영체제", "Windows 11", St.Info),
                new Row(Groups.Sys, "가동 시간", "2일", St.Ok),
            };
            string text = Report.Build(rows);
            Assert.Contains("결과: 경고 0건, 주의 1건", text);
            Assert.True(text.IndexOf("■ " + Groups.Sys) < text.IndexOf("■ " + Groups.Net));
            Assert.Contains("  운영체제 : Windows 11" + Environment.NewLine, text);
            Assert.Contains("  가동 시간 : 2일  [정상]", text);
            Assert.Contains("  게이트웨이 : 3 ms  [주의]" + Environment.NewLine + "      첫 줄" + Environment.NewLine + "      둘째 줄", text);
        }
    }
}
