/*
 * Reads the text of every PDF page and fills a CheckData with six check fields, each with a
 * confidence score. Extract first tries a layout where labels, values and numeric scores run
 * together, and returns at once if that fills any field. Otherwise each field is looked up by its
 * label line by line. Any field still blank, apart from MICR, is then searched for with a
 * free-text pattern over the whole text. Scores are fixed per method, except in the first layout,
 * where they are read from the text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CheckExtractor.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CheckExtractor.Services
{
    public class PdfCheckExtractor
    {
        /// <summary>
        /// Order matters here: in the run-together layout, a label's value ends where the first
        /// later label in this list appears. IsAnotherLabel also uses this list to stop the
        /// look-ahead.
        /// </summary>
        private static readonly string[] OrderedLabels = new[] { "MICR", "Date", "Payee", "Numeric Amount", "Written Amount", "Memo" };
        /// <summary>
        /// Matches scores like 7.5, 95.0 or 100.0; a decimal digit is required, so whole numbers
        /// are not taken as confidence, and no digit may touch it, so "25.0" inside "$125.00" is
        /// not one.
        /// </summary>
        private static readonly Regex ConfTokenRx = new(@"(?<!\d)(?:(?:\d{1,2})|100)\.\d(?!\d)", RegexOptions.Compiled);

        public CheckData Extract(string pdfPath)
        {
            string full = ExtractAllText(pdfPath);
            var data = new CheckData();

            // 1) Handle the concatenated-line layout using ordered label indices
            if (TryParseConcatenatedByIndices(full, data))
            {
                // Returning here skips the line-by-line pass and every fallback, so fields the
                // first layout did not find keep CheckData's defaults.
                return data;
            }

            // 2) Otherwise, try line-by-line labeled values
            var lines = SplitLines(full);
            float micrConf, dateConf, payeeConf, numericConf, writtenConf, memoConf;

            // MICR
            data.Micr = ReadLabeled(lines, "MICR", out micrConf); data.SetConfidence("MICR", micrConf);
            // Date
            data.Date = ReadLabeled(lines, "Date", out dateConf); data.SetConfidence("Date", dateConf);
            // Payee
            data.Payee = ReadLabeled(lines, "Payee", out payeeConf); data.SetConfidence("Payee", payeeConf);
            // Numeric Amount / Written Amount / Memo
            data.AmountNumeric = ReadLabeled(lines, "Numeric Amount", out numericConf); data.SetConfidence("AmountNumeric", numericConf);
            data.AmountWritten = ReadLabeled(lines, "Written Amount", out writtenConf); data.SetConfidence("AmountWritten", writtenConf);
            data.Memo = ReadLabeled(lines, "Memo", out memoConf); data.SetConfidence("Memo", memoConf);

            // 3) Free-text fallbacks across the entire document
            if (string.IsNullOrWhiteSpace(data.AmountNumeric))
                data.AmountNumeric = ExtractNumericAmountFree(full, out numericConf);
            // When no fallback ran, the out variable still holds the labelled score, so this call
            // only repeats it. When a fallback ran, its score replaces the old one, and that score
            // is 0 if nothing matched.
            data.SetConfidence("AmountNumeric", numericConf);

            if (string.IsNullOrWhiteSpace(data.Date))
                data.Date = ExtractDateFree(full, out dateConf);
            data.SetConfidence("Date", dateConf);

            if (string.IsNullOrWhiteSpace(data.Payee))
                data.Payee = ExtractPayeeFree(full, out payeeConf);
            data.SetConfidence("Payee", payeeConf);

            if (string.IsNullOrWhiteSpace(data.AmountWritten))
                data.AmountWritten = ExtractWrittenAmountFree(full, out writtenConf);
            data.SetConfidence("AmountWritten", writtenConf);

            if (string.IsNullOrWhiteSpace(data.Memo))
                data.Memo = ExtractMemoFree(full, out memoConf);
            data.SetConfidence("Memo", memoConf);

            return data;
        }

        // ----------------- helpers -----------------

        private static string ExtractAllText(string pdfPath)
        {
            var sb = new StringBuilder();
            using (var doc = PdfDocument.Open(pdfPath))
            {
                foreach (Page page in doc.GetPages())
                {
                    // Keeps the page's own line breaks, and separates pages by one, so
                    // line-anchored patterns see each text line and do not join text across pages.
                    sb.AppendLine(ContentOrderTextExtractor.GetText(page));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// CRLF is folded before a lone CR so that one pair does not become two breaks. A trailing
        /// newline leaves a final empty entry, which ReadLabeled skips as blank.
        /// </summary>
        private static string[] SplitLines(string text)
            => text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

        /// <summary>
        /// Removes the header case-insensitively, and the words Field, Value and Confidence
        /// case-sensitively wherever they occur, then cuts one segment per label found. A segment
        /// counts only if it holds a score token, and the value is the text before the last such
        /// token. For example " $125.00 97.5 " yields "$125.00" with score 97.5. Returns true when
        /// at least one label was filled.
        /// </summary>
        private static bool TryParseConcatenatedByIndices(string text, CheckData data)
        {
            // Remove a common header and boilerplate words if present
            string cleaned = text
                .Replace("Sample Check Data Extracted", "", StringComparison.OrdinalIgnoreCase)
                .Replace("Field", "", StringComparison.Ordinal)
                .Replace("Value", "", StringComparison.Ordinal)
                .Replace("Confidence", "", StringComparison.Ordinal);

            bool any = false;

            // For each label, find its index in order. The value for the label is the substring
            // from after the label up to the start of the next label in the OrderedLabels.
            for (int i = 0; i < OrderedLabels.Length; i++)
            {
                var label = OrderedLabels[i];
                // Only the first occurrence of each label is used, and the comparison is
                // case-sensitive.
                int start = cleaned.IndexOf(label, StringComparison.Ordinal);
                if (start < 0)
                    continue;

                int end = cleaned.Length;
                for (int j = i + 1; j < OrderedLabels.Length; j++)
                {
                    // Only labels after this one in OrderedLabels can end the segment. If none is
                    // found, the segment runs to the end of the text, which is always the case for
                    // Memo.
                    int idx = cleaned.IndexOf(OrderedLabels[j], start + label.Length, StringComparison.Ordinal);
                    if (idx >= 0)
                    {
                        end = idx;
                        break;
                    }
                }

                int from = start + label.Length;
                if (from >= end) continue;

                string segment = cleaned.Substring(from, end - from);

                // Take the last confidence token in the segment
                var tokenMatches = ConfTokenRx.Matches(segment);
                if (tokenMatches.Count == 0) continue;
                var tm = tokenMatches[^1];
                float conf = float.TryParse(tm.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 0f;
                string value = segment.Substring(0, tm.Index).Trim();

                switch (label)
                {
                    case "MICR":
                        data.Micr = value; data.SetConfidence("MICR", conf); break;
                    case "Date":
                        data.Date = value; data.SetConfidence("Date", conf); break;
                    case "Payee":
                        data.Payee = value; data.SetConfidence("Payee", conf); break;
                    case "Numeric Amount":
                        data.AmountNumeric = value; data.SetConfidence("AmountNumeric", conf); break;
                    case "Written Amount":
                        data.AmountWritten = value; data.SetConfidence("AmountWritten", conf); break;
                    case "Memo":
                        data.Memo = value; data.SetConfidence("Memo", conf); break;
                }
                any = true;
            }

            return any;
        }

        /// <summary>
        /// A line counts as a new label when, ignoring case, it equals one of OrderedLabels or
        /// starts with one followed by a colon or hyphen.
        /// </summary>
        private static bool IsAnotherLabel(string line)
        {
            var trimmed = line.Trim();
            return OrderedLabels.Any(l => trimmed.Equals(l, StringComparison.OrdinalIgnoreCase)
                                          || trimmed.StartsWith($"{l}:", StringComparison.OrdinalIgnoreCase)
                                          || trimmed.StartsWith($"{l}-", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Finds a line that starts with the label, ignoring case, with an optional colon or hyphen
        /// after it. Text on the same line scores 90. Otherwise the first non-blank line among the
        /// next three scores 85, unless a label line comes first, in which case the scan moves on
        /// to later lines. Returns empty with score 0 if nothing is found. For example the lines
        /// "Payee", "" and "Someone" give "Someone" at 85.
        /// </summary>
        private static string ReadLabeled(string[] lines, string label, out float conf)
        {
            var rx = new Regex($"^(?<lab>{Regex.Escape(label)})\\s*(?::|-)?\\s*(?<rest>.*)$", RegexOptions.IgnoreCase);
            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i].Trim();
                var m = rx.Match(l);
                if (m.Success)
                {
                    var rest = m.Groups["rest"].Value.Trim();
                    if (!string.IsNullOrEmpty(rest))
                    {
                        conf = 90f;
                        return rest;
                    }
                    for (int k = i + 1; k < Math.Min(i + 4, lines.Length); k++)
                    {
                        var next = lines[k].Trim();
                        if (string.IsNullOrEmpty(next)) continue;
                        if (IsAnotherLabel(next)) break;
                        conf = 85f;
                        return next;
                    }
                }
            }
            conf = 0f;
            return string.Empty;
        }

        // ----------------- free-text fallbacks -----------------

        private static string ExtractNumericAmountFree(string text, out float conf)
        {
            // With $ sign first
            var rx1 = Regex.Match(text, @"\$\s?\d{1,3}(?:,\d{3})*(?:\.\d{2})?");
            // A dollar sign takes priority: the first $ amount anywhere in the text wins at 90,
            // with optional thousands groups and cents, as in "$1,250.00".
            if (rx1.Success) { conf = 90; return rx1.Value; }

            // Without $ but with two decimals
            var rx2 = Regex.Match(text, @"\b\d{1,3}(?:,\d{3})*(?:\.\d{2})\b");
            // Without a dollar sign, exactly two decimals are required, so plain whole numbers
            // never match here.
            if (rx2.Success) { conf = 70; return rx2.Value; }

            conf = 0; return string.Empty;
        }

        /// <summary>
        /// Tries four date shapes in a fixed order and returns the first match's text as written,
        /// with scores of 92, 80, 75 and 70 in turn. The text is not reordered or checked against a
        /// real calendar day.
        /// </summary>
        private static string ExtractDateFree(string text, out float conf)
        {
            // YYYY-MM-DD or YYYY/MM/DD or YYYY.MM.DD
            var rx1 = Regex.Match(text, @"\b(20\d{2})[-/.](0?[1-9]|1[0-2])[-/.](0?[1-9]|[12]\d|3[01])\b");
            // The year-first form accepts only years 2000 to 2099 and is tried first, so a text
            // holding both numeric shapes returns this one.
            if (rx1.Success) { conf = 92; return rx1.Value; }

            // DD/MM/YY or DD-MM-YYYY
            var rx2 = Regex.Match(text, @"\b(0?[1-9]|[12]\d|3[01])[-/.](0?[1-9]|1[0-2])[-/.](\d{2,4})\b");
            if (rx2.Success) { conf = 80; return rx2.Value; }

            // Month DD, YYYY (Aug 01, 2025)
            var rx3 = Regex.Match(text, @"\b(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\s+\d{1,2},?\s+\d{4}\b",
                                  RegexOptions.IgnoreCase);
            if (rx3.Success) { conf = 75; return rx3.Value; }

            // DD Month YYYY
            var rx4 = Regex.Match(text, @"\b\d{1,2}\s+(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\s+\d{4}\b",
                                  RegexOptions.IgnoreCase);
            if (rx4.Success) { conf = 70; return rx4.Value; }

            conf = 0; return string.Empty;
        }

        /// <summary>
        /// Takes the rest of the first line that starts with "Pay to the Order of", in any case and
        /// spacing. Trim also drops a carriage return that '.' can capture before a line end.
        /// </summary>
        private static string ExtractPayeeFree(string text, out float conf)
        {
            // "Pay to the Order of <Payee>"
            var rx = Regex.Match(text, @"(?im)^Pay\s+to\s+the\s+Order\s+of\s+(.+)$");
            if (rx.Success)
            {
                conf = 85;
                return rx.Groups[1].Value.Trim();
            }
            conf = 0; return string.Empty;
        }

        /// <summary>
        /// Returns the whole match, not group 1. For the line "One hundred and 00/100 Dollars", the
        /// first pattern gives "One hundred and 00/100" at 88. Otherwise a line ending in "dollar"
        /// or "dollars" is returned whole at 70.
        /// </summary>
        private static string ExtractWrittenAmountFree(string text, out float conf)
        {
            // "... and 00/100" or "... Dollars"
            var rx = Regex.Match(text, @"(?im)^(.+?)\s+and\s+\d{1,2}/100\b");
            if (rx.Success) { conf = 88; return rx.Groups[0].Value.Trim(); }

            var rx2 = Regex.Match(text, @"(?im)^(.+?)\s+dollars?$");
            if (rx2.Success) { conf = 70; return rx2.Groups[0].Value.Trim(); }

            conf = 0; return string.Empty;
        }

        /// <summary>
        /// Requires a colon or hyphen after Memo or For at the start of a line, so "For deposit"
        /// alone does not match. The text after it, trimmed, scores 80.
        /// </summary>
        private static string ExtractMemoFree(string text, out float conf)
        {
            // Look for "Memo" or "For" lines
            var rx = Regex.Match(text, @"(?im)^\s*(Memo|For)\s*[:\-]\s*(.+)$");
            if (rx.Success)
            {
                conf = 80;
                return rx.Groups[2].Value.Trim();
            }
            conf = 0;
            return string.Empty;
        }
    }
}
