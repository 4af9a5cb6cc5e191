// Stand-in for the GemBox.Document library: lays the model out and renders it as PDF with
// MigraDocCore, each font family resolved to a file by fontconfig. Written from PelvaLix's own
// calls: see Model.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GemBox.Document.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using MD = MigraDocCore.DocumentObjectModel;

namespace GemBox.Document
{
    internal static class PdfWriter
    {
        static PdfWriter()
        {
            GlobalFontSettings.FontResolver = new FontConfigResolver();
        }

        /// <summary>
        /// Lays the document out and renders its pages, ready to be saved.
        /// </summary>
        internal static PdfDocumentRenderer Render(DocumentModel model)
        {
            var renderer = new PdfDocumentRenderer(true) { Document = Layout(model) };
            renderer.RenderDocument();
            return renderer;
        }

        /// <summary>
        /// Converts the document's PDF with Ghostscript, the device and its options given.
        /// </summary>
        internal static void Convert(DocumentModel model, string device, string output)
        {
            var pdf = Path.GetTempFileName();
            try
            {
                Render(model).Save(pdf);
                // This stub runs the external Ghostscript program for XPS and picture output, and
                // fontconfig's fc-match for fonts, so both must be installed. GemBox.Document runs
                // neither.
                Exec("gs", "-q -dNOPAUSE -dBATCH " + device + " -sOutputFile=\"" + output + "\" \"" + pdf + "\"");
            }
            finally
            {
                File.Delete(pdf);
            }
        }

        private static MD.Document Layout(DocumentModel model)
        {
            var document = NewDocument();
            foreach (var section in model.Sections)
            {
                var target = AddSection(document, section);
                var setup = target.PageSetup;
                var margins = section.PageSetup.PageMargins;
                var first = section.FirstPageHeader;
                var rest = section.Find(HeaderFooterType.HeaderDefault);
                var footer = section.Find(HeaderFooterType.FooterDefault);
                setup.DifferentFirstPageHeaderFooter = true;
                // Header and footer distances equal the top and bottom margins here, while
                // GemBox.Document's page margins set them separately.
                setup.HeaderDistance = margins.Top;
                setup.FooterDistance = margins.Bottom;
                Fill(target.Headers.FirstPage.Elements, first?.Blocks, section.PageSetup.TextWidth);
                Fill(target.Headers.Primary.Elements, rest?.Blocks, section.PageSetup.TextWidth);
                // MigraDoc lays the blocks of a footer over each other, but not when they stand
                // in one table cell.
                foreach (var footerTable in new[] { target.Footers.FirstPage.AddTable(), target.Footers.Primary.AddTable() })
                {
                    footerTable.LeftPadding = footerTable.RightPadding = 0;
                    footerTable.AddColumn(section.PageSetup.TextWidth);
                    Fill(footerTable.AddRow().Cells[0].Elements, footer?.Blocks, section.PageSetup.TextWidth);
                }

                // MigraDoc does not push the body below a header: the margins make room for the
                // headers of the later pages and the footer, and on the first page a spacer
                // makes room for the rest of its taller header.
                double firstHeight = Height(section, first), restHeight = Height(section, rest);
                setup.TopMargin = margins.Top + restHeight;
                setup.BottomMargin = margins.Bottom + Height(section, footer);
                if (firstHeight > restHeight)
                {
                    var spacer = target.AddParagraph();
                    spacer.Format.LineSpacingRule = MD.LineSpacingRule.Exactly;
                    spacer.Format.LineSpacing = firstHeight - restHeight;
                }
                Fill(target.Elements, section.Blocks, section.PageSetup.TextWidth);
            }
            return document;
        }

        private static MD.Document NewDocument()
        {
            var document = new MD.Document();
            var defaults = new CharacterFormat();
            document.Styles["Normal"].Font.Name = defaults.FontName;
            document.Styles["Normal"].Font.Size = defaults.Size;
            return document;
        }

        private static MD.Section AddSection(MD.Document document, Section section)
        {
            var target = document.AddSection();
            target.PageSetup.PageWidth = PageSetup.PageWidth;
            target.PageSetup.PageHeight = PageSetup.PageHeight;
            target.PageSetup.LeftMargin = section.PageSetup.PageMargins.Left;
            target.PageSetup.RightMargin = PageMargins.Right;
            return target;
        }

        /// <summary>
        /// The height of a header or footer, laid out alone as the body of a page.
        /// </summary>
        private static double Height(Section section, HeaderFooter headerFooter)
        {
            var document = NewDocument();
            var target = AddSection(document, section);
            target.PageSetup.TopMargin = 0;
            Fill(target.Elements, headerFooter?.Blocks, section.PageSetup.TextWidth);
            var renderer = new DocumentRenderer(document);
            renderer.PrepareDocument();
            var areas = renderer.GetRenderInfoFromPage(1).Select(info => info.LayoutInfo.ContentArea);
            return areas.Select(area => area.Y.Point + area.Height.Point).DefaultIfEmpty(0).Max();
        }

        private static void Fill(MD.DocumentElements elements, IEnumerable<Block> blocks, double width)
        {
            foreach (var block in blocks ?? Enumerable.Empty<Block>())
            {
                if (block is Paragraph paragraph)
                {
                    Write(elements.AddParagraph(), paragraph);
                }
                else
                {
                    Write(elements.AddTable(), (Table)block, width);
                }
            }
        }

        private static void Write(MD.Paragraph target, Paragraph paragraph)
        {
            var format = paragraph.ParagraphFormat;
            target.Format.Alignment = format.Alignment == HorizontalAlignment.Center ? MD.ParagraphAlignment.Center : MD.ParagraphAlignment.Left;
            target.Format.SpaceBefore = format.SpaceBefore;
            target.Format.SpaceAfter = format.SpaceAfter;
            if (!format.BackgroundColor.IsEmpty)
            {
                target.Format.Shading.Color = ToColor(format.BackgroundColor);
            }
            SetBorders(target.Format.Borders, side => format.Borders[side]);

            foreach (var inline in paragraph.Inlines)
            {
                var text = target.AddFormattedText();
                var run = inline as Run;
                if (run != null)
                {
                    // MigraDoc drops leading and repeated spaces; no-break spaces keep them.
                    text.AddText(Regex.Replace(run.Text, "(?<=^| ) ", "\u00A0"));
                }
                else
                {
                    text.AddPageField();
                }
                var character = run?.CharacterFormat ?? ((Field)inline).CharacterFormat;
                text.Font.Name = character.FontName;
                text.Font.Size = character.Size;
                text.Font.Bold = character.Bold;
                text.Font.Italic = character.Italic;
                text.Font.Underline = character.UnderlineStyle == UnderlineType.Single ? MD.Underline.Single : MD.Underline.None;
            }
        }

        private static void Write(MD.Tables.Table target, Table table, double width)
        {
            var widths = table.ColumnWidths(width);
            target.LeftPadding = target.RightPadding = target.TopPadding = target.BottomPadding = 0;
            foreach (var columnWidth in widths)
            {
                target.AddColumn(columnWidth);
            }

            for (int r = 0; r < table.Rows.Count; r++)
            {
                var row = table.Rows[r];
                var targetRow = target.AddRow();
                if (row.RowFormat.Height != null)
                {
                    targetRow.Height = row.RowFormat.Height.Value;
                    targetRow.HeightRule = MD.Tables.RowHeightRule.Exactly;
                }

                int column = 0;
                foreach (var cell in row.Cells)
                {
                    var targetCell = targetRow.Cells[column];
                    var padding = cell.CellFormat.Padding;
                    var background = table.CellBackground(cell);
                    targetCell.MergeRight = cell.ColumnSpan - 1;
                    if (!background.IsEmpty)
                    {
                        targetCell.Shading.Color = ToColor(background);
                    }
                    int start = column, index = r;
                    // MigraDoc draws a merged cell's right side from the last cell it covers.
                    foreach (var covered in new[] { targetCell, targetRow.Cells[column + cell.ColumnSpan - 1] })
                    {
                        SetBorders(covered.Borders, side => table.CellBorder(index, start, cell, side));
                    }

                    // The cell's padding goes to its paragraphs: indents and the space above the
                    // first and below the last.
                    Fill(targetCell.Elements, cell.Blocks, widths.Skip(column).Take(cell.ColumnSpan).Sum() - padding.Left - padding.Right);
                    var paragraphs = targetCell.Elements.OfType<MD.Paragraph>().ToList();
                    foreach (var paragraph in paragraphs)
                    {
                        paragraph.Format.LeftIndent = padding.Left;
                        paragraph.Format.RightIndent = padding.Right;
                    }
                    if (paragraphs.Count > 0)
                    {
                        paragraphs[0].Format.SpaceBefore = paragraphs[0].Format.SpaceBefore.Point + padding.Top;
                        paragraphs[paragraphs.Count - 1].Format.SpaceAfter = paragraphs[paragraphs.Count - 1].Format.SpaceAfter.Point + padding.Bottom;
                    }
                    column += cell.ColumnSpan;
                }
            }
        }

        private static void SetBorders(MD.Borders target, Func<MultipleBorderTypes, Border> border)
        {
            var sides = new[] { target.Left, target.Right, target.Top, target.Bottom };
            for (int i = 0; i < sides.Length; i++)
            {
                var side = border(Borders.Sides[i]);
                sides[i].Visible = side != null && side.Visible;
                if (sides[i].Visible)
                {
                    sides[i].Width = side.Width;
                    sides[i].Color = ToColor(side.Color);
                }
            }
        }

        private static MD.Color ToColor(Color color) => new MD.Color(color.R, color.G, color.B);

        /// <summary>
        /// Runs a program and returns what it printed; one that fails throws with its error output.
        /// </summary>
        internal static string Exec(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " failed: " + error.Result);
                }
                return output;
            }
        }

        /// <summary>
        /// Finds each font family's file through fontconfig, so that a family that is not
        /// installed falls back as fontconfig says.
        /// </summary>
        private sealed class FontConfigResolver : IFontResolver
        {
            public string DefaultFontName => new CharacterFormat().FontName;

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
                new FontResolverInfo(Exec("fc-match", "-f %{file} \"" + familyName + (isBold ? ":bold" : "") + (isItalic ? ":italic" : "") + ":fontformat=TrueType\""));

            public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
        }
    }
}
