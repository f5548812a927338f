/*
 * Finds key-value tables on one PDF page. It rebuilds text lines from word boxes, tests each line
 * against a label-value pattern, and groups runs of matching lines into TableBlock records. Lines
 * are visited top to bottom, and the local FlushIfTable closes the current run when a line fails
 * the pattern, when the vertical gap is too wide, or when the page ends. A run becomes a table
 * only if it has two or more rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;
using CheckExtractor.Models;
using System.Text.RegularExpressions;

namespace CheckExtractor.Services
{
    public static class HeuristicKvTableDetector
    {
        /// <summary>
        /// A line matches either as a capitalised label followed by a colon and a value, or as two
        /// or three capitalised words followed by whitespace and a value. For example "Check Number
        /// 1234" gives label "Check Number" and value "1234", because the optional third word must
        /// start with a capital.
        /// </summary>
        private static readonly Regex LabelValueRx = new(
            @"^(?:(?<label>[A-Z][\p{L}\p{M}\d\-\.']{1,}):\s*(?<value>.+)|(?<label>[A-Z][\p{L}\p{M}\d\-\.']{1,}\s+[A-Z][\p{L}\p{M}\d\-\.']{1,}(?:\s+[A-Z][\p{L}\p{M}\d\-\.']{1,})?)\s+(?<value>.+))$",
            RegexOptions.Compiled);

        /// <summary>
        /// Words are grouped by their bottom edge rounded to one decimal, so words at 100.04 and
        /// 100.06 land on separate lines. Sorting by descending bottom puts the top of the page
        /// first, because PDF y grows upward.
        /// </summary>
        public static List<TableBlock> ExtractFromPage(Page page)
        {
            // Build approximate lines with geometry
            var lines = page.GetWords()
                                   .GroupBy(w => Math.Round(w.BoundingBox.Bottom, 1))
                                   .Select(g => new LineInfo
                                   {
                                       YBottom = g.Min(w => w.BoundingBox.Bottom),
                                       YTop = g.Max(w => w.BoundingBox.Top),
                                       XLeft = g.Min(w => w.BoundingBox.Left),
                                       XRight = g.Max(w => w.BoundingBox.Right),
                                       Text = string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))
                                   }).OrderByDescending(l => l.YBottom).ToList();

            var tables = new List<TableBlock>();
            var currentRows = new List<(string label, string value, LineInfo geom)>();
            LineInfo? prev = null;

            void FlushIfTable()
            {
                if (currentRows.Count >= 2)
                {
                    var rows = currentRows.Select(r => new List<string> { r.label, r.value }).ToList();
                    var left = currentRows.Min(r => r.geom.XLeft);
                    var right = currentRows.Max(r => r.geom.XRight);
                    var yTop = currentRows.Max(r => r.geom.YTop);
                    var yBottom = currentRows.Min(r => r.geom.YBottom);
                    // PDF y grows upward, so Top is the page height minus the highest row top,
                    // measured down from the top edge. Width and height are floored at 0.1.
                    tables.Add(new TableBlock
                    {
                        Left = left,
                        Top = page.Height - yTop,
                        Width = Math.Max(0.1, right - left),
                        Height = Math.Max(0.1, yTop - yBottom),
                        Rows = rows
                    });
                }
                currentRows.Clear();
            }

            foreach (var line in lines)
            {
                var m = LabelValueRx.Match(line.Text);
                if (m.Success && m.Groups["label"].Value.Length <= 30)
                {
                    // Start or continue table; flush if too far below previous row
                    if (currentRows.Count > 0 && prev != null && (prev.YBottom - line.YTop) > 40)
                    {
                        // The gap runs from the previous row's bottom to this line's top. A bottom
                        // at 500 and a top at 455 give 45, which is over 40, so the earlier rows
                        // close and this line starts a new run.
                        FlushIfTable();
                    }
                    currentRows.Add((m.Groups["label"].Value.Trim(), m.Groups["value"].Value.Trim(), line));
                    prev = line;
                }
                else
                {
                    FlushIfTable();
                    // Clearing prev means the next matching line starts a run without a gap check.
                    prev = null;
                }
            }
            FlushIfTable();
            return tables;
        }

        private class LineInfo
        {
            public double YBottom;
            public double YTop;
            public double XLeft;
            public double XRight;
            public string Text = "";
        }
    }
}
