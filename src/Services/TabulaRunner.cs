using System.Collections.Generic;
using System.Linq;
using CheckExtractor.Models;
using Tabula;
using Tabula.Extractors;
using UglyToad.PdfPig;

namespace CheckExtractor.Services
{
    /// <summary>
    /// Runs Tabula's lattice (ruled-table) extraction on every page of a PDF.
    /// </summary>
    public class TabulaRunner
    {
        public List<TableBlock> ExtractTables(string pdfPath)
        {
            var result = new List<TableBlock>();
            using var doc = PdfDocument.Open(pdfPath);
            var algorithm = new SpreadsheetExtractionAlgorithm();

            foreach (var page in doc.GetPages())
            {
                var area = ObjectExtractor.ExtractPage(page);
                foreach (var table in algorithm.Extract(area))
                {
                    // Tabula's rectangles are in PDF space (y grows upward); Top becomes the
                    // offset of the table's top edge from the page's top.
                    result.Add(new TableBlock
                    {
                        Page = page.Number,
                        Left = table.Left,
                        Top = page.Height - table.Top,
                        Width = table.Width,
                        Height = table.Height,
                        Rows = table.Rows.Select(r => r.Select(c => c.GetText()).ToList()).ToList()
                    });
                }
            }
            return result;
        }
    }
}
