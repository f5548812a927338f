/*
 * Lets the user pick or drop a PDF, then shows its tables both as DataGrid previews and inside the
 * document text, either as plain text with inline table markers or as a structured JSON
 * description of each page. Both extract handlers get tables from TabulaRunner once and reopen the
 * PDF with PdfPig to read words and page sizes. Table boxes use a top-left origin while PdfPig
 * words use PDF's bottom-left origin, so each builder converts table extents with the page height
 * before comparing them with word positions. Text lines are formed by grouping words on a rounded
 * bottom Y and ordering them top to bottom. A table marker is placed before the first line whose
 * top is at or below the table's top.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using CheckExtractor.Services;
using CheckExtractor.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CheckExtractor
{
    public partial class MainWindow : Window
    {
        public MainWindow() => InitializeComponent();

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Title = "Select a PDF" };
            // ShowDialog returns a nullable bool, so comparing with true treats both Cancel
            // (false) and a closed dialog (null) as no selection.
            if (dlg.ShowDialog() == true) FilePathBox.Text = dlg.FileName;
        }

        private void ExtractButton_Click(object sender, RoutedEventArgs e)
        {
            var path = FilePathBox.Text.Trim();
            // The path is trimmed first, so a path pasted with surrounding spaces still resolves;
            // a missing file stops here before any extraction is tried.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Please select a valid PDF file.", "No file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var runner = new TabulaRunner();
                var tables = runner.ExtractTables(path);

                // Show document text with markers placed inline at table positions
                DocumentText.Text = BuildTextWithInlineTableMarkers(path, tables);

                // The preview area is cleared on every run so tables from the previous file do not
                // pile up under the new ones.
                TablesHost.Children.Clear();

                if (tables.Count == 0)
                {
                    // The document text was already filled above, so returning here leaves the
                    // text visible and shows only this note in place of tables.
                    TablesHost.Children.Add(new TextBlock { Text = "No tables detected.", Margin = new Thickness(0, 8, 0, 4), Opacity = 0.7 });
                    return;
                }

                // Numbering here follows the order of the list TabulaRunner returns, across all
                // pages, and is not reset per page.
                int n = 1;
                foreach (var t in tables)
                {
                    TablesHost.Children.Add(new TextBlock
                    {
                        Text = $"Table {n:00} (Page {t.Page})",
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(0, 8, 0, 4)
                    });

                    TablesHost.Children.Add(new DataGrid
                    {
                        AutoGenerateColumns = true,
                        IsReadOnly = true,
                        ItemsSource = ToDataTable(t.Rows).DefaultView,
                        Margin = new Thickness(0, 0, 0, 12),
                        CanUserAddRows = false
                    });

                    n++;
                }
            }
            catch (Exception ex)
            {
                // Any failure from table extraction, PDF opening or text building ends up here,
                // and only the exception message is shown.
                MessageBox.Show("Extraction failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            FilePathBox.Clear();
            DocumentText.Clear();
            TablesHost.Children.Clear();
        }

        private void FilePathBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview event handled lets the TextBox accept a file drop; without it
            // the TextBox's own text drag handling decides the effect.
            e.Handled = true;
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void FilePathBox_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.Data.GetData(DataFormats.FileDrop) is string[] files &&
                files.Length > 0)
            {
                // Only the first dropped file is used; further files in the same drop are ignored.
                FilePathBox.Text = files[0];
            }
        }

        private void ExtractJsonButton_Click(object sender, RoutedEventArgs e)
        {
            var path = FilePathBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show("Please select a valid PDF file.", "No file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var runner = new TabulaRunner();
                // Tables are extracted once and the same list feeds both the JSON and the preview
                // grids, so the two views describe the same tables.
                var tables = runner.ExtractTables(path); // List<TableBlock> with .Page, .Rows, .Left, .Top, .Width, .Height

                // Build & show structured JSON
                DocumentText.Text = BuildStructuredJson(path, tables);

                // Also show the table preview
                TablesHost.Children.Clear();
                if (tables.Count == 0)
                {
                    // Unlike the plain-text handler, there is no early return here; the JSON stays
                    // shown either way.
                    TablesHost.Children.Add(new TextBlock { Text = "No tables detected.", Margin = new Thickness(0, 8, 0, 4), Opacity = 0.7 });
                }
                else
                {
                    int n = 1;
                    foreach (var t in tables)
                    {
                        TablesHost.Children.Add(new TextBlock
                        {
                            Text = $"Table {n:00} (Page {t.Page})",
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(0, 8, 0, 4)
                        });

                        TablesHost.Children.Add(new DataGrid
                        {
                            AutoGenerateColumns = true,
                            IsReadOnly = true,
                            ItemsSource = ToDataTable(t.Rows).DefaultView,
                            Margin = new Thickness(0, 0, 0, 12),
                            CanUserAddRows = false
                        });

                        n++;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("JSON extraction failed:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Plain text with page markers
        private static string ExtractAllText(string pdfPath)
        {
            // Produces each page's raw text under a "--- Page N ---" header, with pages numbered
            // by their enumeration order starting at 1.
            var sb = new StringBuilder();
            using var doc = PdfDocument.Open(pdfPath);
            int pageNum = 0;
            foreach (var page in doc.GetPages())
            {
                pageNum++;
                sb.AppendLine($"--- Page {pageNum} ---");
                sb.AppendLine(page.Text);
                // The empty line keeps one page's text visually apart from the next header.
                sb.AppendLine(); // spacing between pages
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a grid as wide as the widest row, naming columns C1, C2 and so on. For rows
        /// [["a","b"],["c"]] this gives columns C1 and C2, and the second row becomes "c" and "".
        /// An empty row list produces a table with no columns and no rows.
        /// </summary>
        private static DataTable ToDataTable(List<List<string>> rows)
        {
            var dt = new DataTable();
            int cols = 0;
            foreach (var r in rows) if (r.Count > cols) cols = r.Count;
            for (int c = 0; c < cols; c++) dt.Columns.Add($"C{c + 1}");

            foreach (var r in rows)
            {
                var vals = new object[cols];
                // Padding short rows with empty strings is needed because DataRowCollection.Add
                // expects one value per column.
                for (int c = 0; c < cols; c++) vals[c] = c < r.Count ? r[c] : "";
                dt.Rows.Add(vals);
            }
            return dt;
        }

        /// <summary>
        /// Builds plain text by walking all word lines in reading order (top-down) and emitting
        /// a TABLE marker the first time we reach a line whose top is at or below the table's top.
        /// This places markers inline with the document text (directly above each table).
        /// </summary>
        private static string BuildTextWithInlineTableMarkers(string pdfPath, List<TableBlock> allTables)
        {
            var sb = new StringBuilder();

            using var doc = PdfDocument.Open(pdfPath);
            // The counter runs across all pages, so marker numbers keep rising from page to page
            // instead of restarting.
            int tableCounter = 1;

            foreach (var page in doc.GetPages())
            {
                // page.Number is used rather than an enumeration count so the header and the
                // filter below match the page numbers TableBlock carries.
                int pageNum = page.Number;
                sb.AppendLine($"--- Page {pageNum} ---");

                // Tables for this page
                var tables = allTables
                    .Where(t => t.Page == pageNum)
                    .OrderBy(t => t.Top)
                    .ToList();

                // Store table Y extents in **PDF coordinates** (bottom-left origin) so we can
                // compare with line tops (also PDF user space, bottom-left origin).
                var tboxes = tables
                    .Select(t => new
                    {
                        Table = t,
                        // PDF-space Y coordinates
                        YBottom = page.Height - (t.Top + t.Height),
                        YTop = page.Height - t.Top,
                        // X extents (same in both coords)
                        XLeft = t.Left,
                        XRight = t.Left + t.Width
                    })
                    .ToList();

                // Group words into visual lines (top→bottom); lines that fall
                // inside any table's bounding box are skipped (so tables don't appear twice).
                var lines = page.GetWords()
                    .GroupBy(w => Math.Round(w.BoundingBox.Bottom, 1))
                    .Select(g => new
                    {
                        Bottom = g.First().BoundingBox.Bottom,
                        Top = g.Max(w => w.BoundingBox.Top),
                        Left = g.Min(w => w.BoundingBox.Left),
                        Right = g.Max(w => w.BoundingBox.Right),
                        Text = string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))
                    })
                    .OrderByDescending(l => l.Bottom)
                    .ToList();

                var outLines = new List<string>();
                int tableIdx = 0;

                foreach (var line in lines)
                {
                    // Emit marker(s) for any remaining tables whose top is above this line
                    while (tableIdx < tboxes.Count && line.Top <= tboxes[tableIdx].YTop)
                    {
                        outLines.Add($"[Table {tableCounter:00} — Page {pageNum}]");
                        tableCounter++;
                        tableIdx++;
                    }

                    // A line is dropped when its box overlaps any table box, so table content does
                    // not appear twice. The strict comparisons mean a line that only touches a
                    // table edge is kept. A whole line is dropped even if only one of its words
                    // overlaps the table.
                    bool intersectsAnyTable = tboxes.Any(tb =>
                        line.Top > tb.YBottom &&
                        line.Bottom < tb.YTop &&
                        line.Right > tb.XLeft &&
                        line.Left < tb.XRight);

                    if (!intersectsAnyTable)
                        outLines.Add(line.Text);
                }

                // If any tables remain (e.g., appear after all text), emit them at the end
                while (tableIdx < tboxes.Count)
                {
                    // Tables below the last text line, or on a page with no words, still get their
                    // markers here in the same order.
                    outLines.Add($"[Table {tableCounter:00} — Page {pageNum}]");
                    tableCounter++;
                    tableIdx++;
                }

                foreach (var l in outLines)
                    sb.AppendLine(l);

                sb.AppendLine(); // spacing after each page
            }

            // TrimEnd removes the blank line left after the last page.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Emits a root object with a "pages" array. Each entry holds the page size, a "flow" array
        /// of text runs and table references in reading order, a "tables" array with cell text and
        /// boxes, and the same flow as plain text with [TABLE:id] markers.
        /// </summary>
        private static string BuildStructuredJson(
            string pdfPath,
            List<TableBlock> tabulaTables)
        {
            var pagesArray = new JArray();

            using var doc = PdfDocument.Open(pdfPath);

            foreach (var page in doc.GetPages())
            {
                int pageNum = page.Number;
                double pageW = page.Width;
                double pageH = page.Height;

                // -------------------------------
                // 1) Use Tabula tables only
                // -------------------------------
                var pageTables = tabulaTables
                    .Where(t => t.Page == pageNum)
                    .ToList();

                // 1b) Fallback: heuristic detector ONLY if Tabula found none on this page
                if (pageTables.Count == 0)
                {
                    // The heuristic detector runs only for pages where Tabula found nothing, so on
                    // any page the tables come from just one source.
                    var fallback = HeuristicKvTableDetector.ExtractFromPage(page);
                    // Page is set explicitly so the fallback tables carry the same page number
                    // that the filter above used.
                    foreach (var t in fallback) t.Page = pageNum;  // make sure page set
                    pageTables.AddRange(fallback);
                }


                // -------------------------------
                // 2) Assign deterministic IDs (in order for THIS page)
                // -------------------------------
                var tableIds = new Dictionary<TableBlock, string>();
                // IDs restart at 1 on each page and follow the order of pageTables, which can
                // differ from the vertical order used for the flow; a table's "ref" in the flow
                // matches its "id" in the "tables" array.
                for (int i = 0; i < pageTables.Count; i++)
                    tableIds[pageTables[i]] = (i + 1).ToString();

                // -------------------------------
                // 3) Prepare words & table bounding boxes
                // -------------------------------
                var words = page.GetWords().ToList();

                // Table bounding areas
                var tboxes = pageTables
                    .Select(t => new
                    {
                        Table = t,
                        Id = tableIds[t],
                        YBottom = pageH - (t.Top + t.Height),
                        YTop = pageH - t.Top,
                        XLeft = t.Left,
                        XRight = t.Left + t.Width
                    })
                    .OrderByDescending(x => x.YTop) // top → bottom
                    .ToList();

                // -------------------------------
                // 4) Build ordered flow (text + table)
                // -------------------------------
                var lines = words
                    .Where(w => !tboxes.Any(tb =>
                        w.BoundingBox.Top > tb.YBottom &&
                        w.BoundingBox.Bottom < tb.YTop &&
                        w.BoundingBox.Right > tb.XLeft &&
                        w.BoundingBox.Left < tb.XRight
                    ))
                    .GroupBy(w => Math.Round(w.BoundingBox.Bottom, 1))
                    .Select(g => new
                    {
                        Bottom = g.Min(w => w.BoundingBox.Bottom),     // PDF Y coordinate (bottom-left origin)
                        Top = g.Max(w => w.BoundingBox.Top),           // PDF Y coordinate (bottom-left origin)
                        Left = g.Min(w => w.BoundingBox.Left),         // X coords
                        Right = g.Max(w => w.BoundingBox.Right),       // X coords
                        Text = string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))
                    })
                    .OrderByDescending(l => l.Bottom)  // TOP to BOTTOM
                    .ToList();

                JArray flow = new JArray();
                var textBuffer = new StringBuilder();

                StringBuilder pageTextWithMarkers = new StringBuilder();

                // The local function closes over flow and textBuffer, so consecutive lines gather
                // into a single text entry until a table interrupts them or the page ends. An
                // empty buffer adds nothing, so no empty text entries appear between back-to-back
                // tables.
                void FlushTextBuffer()
                {
                    if (textBuffer.Length == 0) return;
                    flow.Add(new JObject
                    {
                        ["type"] = "text",
                        ["text"] = textBuffer.ToString()
                    });
                    textBuffer.Clear();
                }

                int ti = 0;

                foreach (var line in lines)
                {
                    // If the table starts ABOVE or exactly where text line begins → flush text buffer, insert table
                    while (ti < tboxes.Count && line.Top <= tboxes[ti].YTop)
                    {
                        FlushTextBuffer();
                        string id = tboxes[ti].Id;
                        flow.Add(new JObject
                        {
                            ["type"] = "table",
                            ["ref"] = id
                        });

                        // The marker text carries the per-page id, unlike the plain-text view,
                        // where numbering continues across pages.
                        pageTextWithMarkers.AppendLine($"[TABLE:{id}]");

                        ti++;
                    }

                    textBuffer.AppendLine(line.Text);
                    pageTextWithMarkers.AppendLine(line.Text);
                }

                // Emit any remaining tables (ones that appear after all text)
                while (ti < tboxes.Count)
                {
                    FlushTextBuffer();
                    string id = tboxes[ti].Id;
                    flow.Add(new JObject
                    {
                        ["type"] = "table",
                        ["ref"] = id
                    });

                    pageTextWithMarkers.AppendLine($"[TABLE:{id}]");

                    ti++;
                }

                // The last flush keeps trailing text that no table followed; without it the final
                // lines of a page would be lost from the flow.
                FlushTextBuffer(); // end-of-page flush

                // -------------------------------
                // 5) Build tables JSON
                // -------------------------------
                var tablesArray = new JArray();

                foreach (var t in pageTables)
                {
                    var rowsArray = new JArray();

                    foreach (var row in t.Rows)
                    {
                        var cellsArray = new JArray();
                        foreach (var cell in row)
                        {
                            // Text exactly as the table source reported it
                            cellsArray.Add(new JObject
                            {
                                ["text"] = cell ?? string.Empty
                            });
                        }
                        rowsArray.Add(cellsArray);
                    }

                    tablesArray.Add(new JObject
                    {
                        ["id"] = tableIds[t],
                        ["bbox"] = new JObject
                        {
                            ["x"] = t.Left,
                            ["y"] = t.Top,
                            ["w"] = t.Width,
                            ["h"] = t.Height
                        },
                        ["rows"] = rowsArray
                    });
                }

                // -------------------------------
                // 6) Add to global pages list
                // -------------------------------
                pagesArray.Add(new JObject
                {
                    ["pageNumber"] = pageNum,
                    ["width"] = pageW,
                    ["height"] = pageH,

                    // Ordered flow (text + table markers in reading order)
                    ["flow"] = flow,

                    // Structured tables
                    ["tables"] = tablesArray,

                    // Page text with table markers inline
                    ["textWithMarkers"] = pageTextWithMarkers.ToString().TrimEnd()
                });
            }

            // Final wrapper
            var root = new JObject
            {
                ["pages"] = pagesArray
            };

            // Indented formatting is used because the result is shown directly in the document
            // text box.
            return JsonConvert.SerializeObject(root, Formatting.Indented);
        }

        /// <summary>
        /// Cleans a list of candidate tables in four passes: keep tables with at least three rows
        /// or a two-column key/value shape, sort larger first, drop any table that overlaps an
        /// already kept one by more than 40% IoU, then drop boxes narrower than 80 or shorter than
        /// 12.
        /// </summary>
        private static List<TableBlock> MergeAndFilterTables(
     List<TableBlock> tables, double pageW, double pageH)
        {
            // 1) Filter out junk: single-row forms
            var filtered = tables
                .Where(t =>
                    (t.Rows.Count >= 3 || LooksLikeTwoColumnKeyValueTable(t))) // keep multi-row or looks like K/V pairs
                .ToList();

            // 2) Sort big→small: rows desc, then area desc
            filtered.Sort((a, b) =>
            {
                // Row count decides first and area breaks ties, so when two candidates overlap,
                // the one with more rows is kept.
                int cmpRows = b.Rows.Count.CompareTo(a.Rows.Count);
                if (cmpRows != 0) return cmpRows;

                double areaA = a.Width * a.Height;
                double areaB = b.Width * b.Height;
                return areaB.CompareTo(areaA);
            });

            // 3) Suppress near-duplicates (keep the bigger first; drop overlapping neighbors)
            var keep = new List<TableBlock>();
            foreach (var t in filtered)
            {
                // Because bigger tables are kept first, a smaller table overlapping one of them is
                // the one dropped. Two 100 by 100 boxes offset by 25 horizontally give IoU 7500 /
                // 12500 = 0.6 and the second is dropped; offset by 50 they give 5000 / 15000 ≈
                // 0.33 and both stay.
                bool isDuplicate = keep.Any(r => IoU(r, t) > 0.40); // 40%+ overlap → dupe
                if (!isDuplicate) keep.Add(t);
            }

            // 4) Drop micro fragments
            keep = keep
                .Where(t => t.Width >= 80 && t.Height >= 12)
                .ToList();

            // The local functions below are static, so they use only their arguments and capture
            // nothing from the enclosing method.
            return keep;

            // Helpers
            static bool LooksLikeTwoColumnKeyValueTable(TableBlock t)
            {
                // When all rows have exactly 2 columns -> treat as plausible K/V table
                return t.Rows.Count >= 2 && t.Rows.All(r => r.Count == 2);
            }

            // Computes intersection over union of two boxes in top-left coordinates; both boxes
            // use the same origin, so no page-height conversion is needed.
            static double IoU(TableBlock a, TableBlock b)
            {
                double ax1 = a.Left,
                       ay1 = a.Top,
                       ax2 = a.Left + a.Width,
                       ay2 = a.Top + a.Height;

                double bx1 = b.Left,
                       by1 = b.Top,
                       bx2 = b.Left + b.Width,
                       by2 = b.Top + b.Height;

                double interX1 = Math.Max(ax1, bx1),
                       interY1 = Math.Max(ay1, by1),
                       interX2 = Math.Min(ax2, bx2),
                       interY2 = Math.Min(ay2, by2);

                // Clamping at zero makes boxes that do not overlap, or only touch, give an
                // intersection of zero instead of a negative area.
                double interW = Math.Max(0, interX2 - interX1);
                double interH = Math.Max(0, interY2 - interY1);
                double interArea = interW * interH;

                double areaA = a.Width * a.Height;
                double areaB = b.Width * b.Height;
                double union = areaA + areaB - interArea;

                // Two zero-area boxes make the union zero, and the guard returns 0 there instead
                // of dividing by zero.
                return union > 0 ? (interArea / union) : 0;
            }
        }
    }
}
