using CheckExtractor.Services;
using UglyToad.PdfPig;

namespace CheckExtractor.Tests
{
    public class HeuristicKvTableDetectorTests
    {
        [Fact]
        public void ExtractFromPage_CollectsConsecutiveLabelValueLines()
        {
            var path = TestPdf.Lines("Name: Jane Doe", "Account: 12345", "Branch: Riverside");
            using var doc = PdfDocument.Open(path);

            // All three lines form one table, each row a label and its value with the colon
            // dropped.
            var t = Assert.Single(HeuristicKvTableDetector.ExtractFromPage(doc.GetPage(1)));

            Assert.Equal(new[] { "Name", "Jane Doe" }, t.Rows[0]);
            Assert.Equal(new[] { "Account", "12345" }, t.Rows[1]);
            Assert.Equal(new[] { "Branch", "Riverside" }, t.Rows[2]);
            Assert.Equal(3, t.Rows.Count);
        }

        [Fact]
        public void ExtractFromPage_ProseLineEndsRun_AndLoneLabeledLineIsNoTable()
        {
            // The unlabeled "Account Number 12345" still becomes a row, split before its trailing
            // value. The prose line ends the run, and the lone labeled line after it yields no
            // table.
            var path = TestPdf.Lines("Name: Jane Doe", "Account Number 12345", "sent by the branch office", "Branch: Riverside");
            using var doc = PdfDocument.Open(path);

            var t = Assert.Single(HeuristicKvTableDetector.ExtractFromPage(doc.GetPage(1)));

            Assert.Equal(new[] { "Name", "Jane Doe" }, t.Rows[0]);
            Assert.Equal(new[] { "Account Number", "12345" }, t.Rows[1]);
            Assert.Equal(2, t.Rows.Count);
        }
    }
}
