using System.Collections.Generic;
using CheckExtractor.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace CheckExtractor.Tests
{
    public class TabulaRunnerTests
    {
        [Fact]
        public void ExtractTables_FindsRuledGridWithTopDownBounds_AndNothingOnPageWithoutLines()
        {
            var path = TestPdf.Write(builder =>
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                var page = builder.AddPage(PageSize.Letter);
                // Three 120-point columns and three 20-point rows from (72, 680) give a 360 by 60
                // grid.
                TestPdf.Grid(page, font, 72, 680, 120, 20, new List<string[]>
                {
                    new[] { "Region", "Units", "Revenue" },
                    new[] { "North", "120", "4,500.00" },
                    new[] { "South", "95", "3,210.50" },
                });
                // The second page has text but no ruled lines, so it must yield no table.
                builder.AddPage(PageSize.Letter).AddText("Just a paragraph of text.", 10, new PdfPoint(72, 700), font);
            });

            var tables = new TabulaRunner().ExtractTables(path);

            var t = Assert.Single(tables);
            Assert.Equal(1, t.Page);
            Assert.Equal(new[] { "Region", "Units", "Revenue" }, t.Rows[0]);
            Assert.Equal(new[] { "North", "120", "4,500.00" }, t.Rows[1]);
            Assert.Equal(new[] { "South", "95", "3,210.50" }, t.Rows[2]);
            Assert.Equal(3, t.Rows.Count);
            Assert.Equal(72, t.Left, 1);
            // Letter pages are 792 points high, so the top edge at y 680 becomes 792 - 680 = 112.
            Assert.Equal(112, t.Top, 1);
            Assert.Equal(360, t.Width, 1);
            Assert.Equal(60, t.Height, 1);
        }
    }
}
