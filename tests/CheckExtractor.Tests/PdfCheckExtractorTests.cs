using CheckExtractor.Models;
using CheckExtractor.Services;

namespace CheckExtractor.Tests
{
    public class PdfCheckExtractorTests
    {
        /// <summary>
        /// Builds a one-page PDF from the lines and runs the extractor on it.
        /// </summary>
        private static CheckData Extract(params string[] lines) => new PdfCheckExtractor().Extract(TestPdf.Lines(lines));

        private static void AssertField(CheckData data, string field, string value, string expected, float confidence)
        {
            Assert.Equal(expected, value);
            // Indexing the dictionary fails the test when no score was recorded, so even a field
            // left empty must carry a score of 0.
            Assert.Equal(confidence, data.Confidences[field]);
        }

        [Fact]
        public void Extract_LabelValueConfidenceLayout_TakesEachScore()
        {
            // The trailing number on each row is taken as that field's confidence, and the title
            // and header rows are not read as fields.
            var d = Extract("Sample Check Data Extracted", "Field Value Confidence",
                "MICR 021000021 123456789 98.5", "Date 08/01/2025 97.0", "Payee John Smith 95.2",
                "Numeric Amount $125.00 99.1", "Written Amount One hundred twenty-five and 00/100 93.4",
                "Memo Rent August 88.0");

            AssertField(d, "MICR", d.Micr, "021000021 123456789", 98.5f);
            AssertField(d, "Date", d.Date, "08/01/2025", 97.0f);
            AssertField(d, "Payee", d.Payee, "John Smith", 95.2f);
            AssertField(d, "AmountNumeric", d.AmountNumeric, "$125.00", 99.1f);
            AssertField(d, "AmountWritten", d.AmountWritten, "One hundred twenty-five and 00/100", 93.4f);
            AssertField(d, "Memo", d.Memo, "Rent August", 88.0f);
        }

        [Fact]
        public void Extract_LabeledLines_ReadSameLineAndNextLineValues()
        {
            // A value on the label's own line scores 90. "Numeric Amount" takes its value from the
            // next line and scores 85. Fields never found stay empty with a score of 0.
            var d = Extract("First National Bank", "Date: 2025-08-01", "Payee: John Smith", "Memo: Rent",
                "Numeric Amount", "$125.00");

            AssertField(d, "Date", d.Date, "2025-08-01", 90);
            AssertField(d, "Payee", d.Payee, "John Smith", 90);
            AssertField(d, "Memo", d.Memo, "Rent", 90);
            AssertField(d, "AmountNumeric", d.AmountNumeric, "$125.00", 85);
            AssertField(d, "MICR", d.Micr, "", 0);
            AssertField(d, "AmountWritten", d.AmountWritten, "", 0);
        }

        [Fact]
        public void Extract_FreeText_FindsEachFieldByPattern()
        {
            // Without labels, each field is matched by pattern, and each pattern carries its own
            // fixed score.
            var d = Extract("First National Bank", "Aug 01, 2025", "Pay to the Order of Jane Roe", "$1,250.00",
                "One thousand two hundred fifty and 00/100", "For: Invoice 42");

            AssertField(d, "Date", d.Date, "Aug 01, 2025", 75);
            AssertField(d, "Payee", d.Payee, "Jane Roe", 85);
            AssertField(d, "AmountNumeric", d.AmountNumeric, "$1,250.00", 90);
            AssertField(d, "AmountWritten", d.AmountWritten, "One thousand two hundred fifty and 00/100", 88);
            AssertField(d, "Memo", d.Memo, "Invoice 42", 80);
        }

        [Fact]
        public void Extract_LabelFollowedByAnotherLabel_FallsBackToSecondaryPatterns()
        {
            // The line after "Date" is itself a label, so the date comes from a later line at the
            // lower score 70. Amounts without a dollar sign or "and 00/100" also score 70.
            var d = Extract("Date", "Payee: Ann Lee", "1,250.00", "Twelve hundred fifty dollars", "Paid 12 March 2025");

            AssertField(d, "Date", d.Date, "12 March 2025", 70);
            AssertField(d, "Payee", d.Payee, "Ann Lee", 90);
            AssertField(d, "AmountNumeric", d.AmountNumeric, "1,250.00", 70);
            AssertField(d, "AmountWritten", d.AmountWritten, "Twelve hundred fifty dollars", 70);
            AssertField(d, "Memo", d.Memo, "", 0);
        }
    }
}
