using System;
using System.Collections.Generic;
using System.IO;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace CheckExtractor.Tests
{
    /// <summary>Writes small Letter-size test PDFs to temporary files.</summary>
    internal static class TestPdf
    {
        /// <summary>One page of 10-point lines from y 700 down, one every 14 points.</summary>
        public static string Lines(params string[] lines)
            => Write(builder =>
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                var page = builder.AddPage(PageSize.Letter);
                for (int i = 0; i < lines.Length; i++)
                    page.AddText(lines[i], 10, new PdfPoint(72, 700 - 14 * i), font);
            });

        /// <summary>A ruled grid whose top-left corner is (left, top), cells filled with text row by row.</summary>
        public static void Grid(PdfPageBuilder page, PdfDocumentBuilder.AddedFont font, double left, double top,
            double cellWidth, double rowHeight, IReadOnlyList<string[]> rows)
        {
            // The column count comes from the first row, so rows must be non-empty and every row
            // must have at least that many cells.
            int cols = rows[0].Length;
            // bottom lies below top because PDF y grows upward: three 20-point rows from 680 end
            // at 620.
            double right = left + cols * cellWidth, bottom = top - rows.Count * rowHeight;
            // rows.Count + 1 horizontal rules are needed to close both the top and the bottom of
            // the grid.
            for (int r = 0; r <= rows.Count; r++)
                page.DrawLine(new PdfPoint(left, top - r * rowHeight), new PdfPoint(right, top - r * rowHeight));
            for (int c = 0; c <= cols; c++)
                page.DrawLine(new PdfPoint(left + c * cellWidth, top), new PdfPoint(left + c * cellWidth, bottom));
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < cols; c++)
                    page.AddText(rows[r][c], 10, new PdfPoint(left + c * cellWidth + 4, top - (r + 1) * rowHeight + 6), font);
        }

        public static string Write(Action<PdfDocumentBuilder> build)
        {
            var builder = new PdfDocumentBuilder();
            build(builder);
            // A GUID name keeps separate tests from writing to the same file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }
    }
}
