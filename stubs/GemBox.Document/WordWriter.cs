// Stand-in for the GemBox.Document library: writes the model as a WordprocessingML package
// (DOCX, DOCM, DOTX, DOTM) through DocumentFormat.OpenXml. Written from PelvaLix's own calls:
// see Model.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using GemBox.Document.Tables;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace GemBox.Document
{
    /// <summary>
    /// Writes a DocumentModel as a WordprocessingML package with the Open XML SDK, choosing the
    /// package type from the path's extension (.docm, .dotx, .dotm, otherwise a plain document).
    /// Each section adds its blocks to the body, followed by its section properties. Those
    /// properties point at a first-page and a default header and at one footer written twice, each
    /// in its own part, and the TitlePage flag switches the first-page header on. Tables get a
    /// fixed layout with grid widths from Table.ColumnWidths, and every size in points is turned
    /// into twentieths of a point by rounding.
    /// </summary>
    internal static class WordWriter
    {
        internal static void Save(DocumentModel model, string path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var type = extension == ".docm" ? WordprocessingDocumentType.MacroEnabledDocument
                : extension == ".dotx" ? WordprocessingDocumentType.Template
                : extension == ".dotm" ? WordprocessingDocumentType.MacroEnabledTemplate
                : WordprocessingDocumentType.Document;
            using (var package = WordprocessingDocument.Create(path, type))
            {
                var main = package.AddMainDocumentPart();
                var body = new W.Body();
                foreach (var section in model.Sections)
                {
                    var width = section.PageSetup.TextWidth;
                    var margins = section.PageSetup.PageMargins;
                    var properties = new W.SectionProperties();
                    var footer = section.Find(HeaderFooterType.FooterDefault);
                    foreach (var (source, kind) in new[] { (section.FirstPageHeader, W.HeaderFooterValues.First), (section.Find(HeaderFooterType.HeaderDefault), W.HeaderFooterValues.Default) })
                    {
                        var part = main.AddNewPart<HeaderPart>();
                        part.Header = new W.Header(HeaderFooterBlocks(source, width));
                        properties.Append(new W.HeaderReference { Type = kind, Id = main.GetIdOfPart(part) });
                    }
                    // The first page has a header of its own, so the footer is given for it too.
                    foreach (var kind in new[] { W.HeaderFooterValues.First, W.HeaderFooterValues.Default })
                    {
                        var part = main.AddNewPart<FooterPart>();
                        part.Footer = new W.Footer(HeaderFooterBlocks(footer, width));
                        properties.Append(new W.FooterReference { Type = kind, Id = main.GetIdOfPart(part) });
                    }
                    properties.Append(
                        new W.PageSize { Width = (uint)Twips(PageSetup.PageWidth), Height = (uint)Twips(PageSetup.PageHeight) },
                        new W.PageMargin
                        {
                            Top = Twips(margins.Top), Bottom = Twips(margins.Bottom), Left = (uint)Twips(margins.Left), Right = (uint)Twips(PageMargins.Right),
                            Header = (uint)Twips(margins.Top), Footer = (uint)Twips(margins.Bottom), Gutter = (uint)Twips(margins.Gutter)
                        },
                        new W.TitlePage());
                    body.Append(Blocks(section.Blocks, width));
                    body.Append(properties);
                }
                main.Document = new W.Document(body);
            }
        }

        /// <summary>
        /// A header's or footer's blocks; like a table cell, it must end in a paragraph.
        /// </summary>
        private static List<OpenXmlElement> HeaderFooterBlocks(HeaderFooter headerFooter, double width)
        {
            var blocks = Blocks(headerFooter?.Blocks ?? new List<Block>(), width).ToList();
            if (blocks.Count == 0 || blocks.Last() is W.Table)
            {
                blocks.Add(new W.Paragraph());
            }
            return blocks;
        }

        private static IEnumerable<OpenXmlElement> Blocks(IEnumerable<Block> blocks, double width) =>
            blocks.Select(block => block is Paragraph paragraph ? Paragraph(paragraph) : Table((Table)block, width));

        private static OpenXmlElement Paragraph(Paragraph paragraph)
        {
            var format = paragraph.ParagraphFormat;
            var properties = new W.ParagraphProperties(Borders<W.ParagraphBorders>(side => format.Borders[side]));
            if (!format.BackgroundColor.IsEmpty)
            {
                properties.Append(Shading(format.BackgroundColor));
            }
            properties.Append(
                new W.SpacingBetweenLines { Before = Twips(format.SpaceBefore).ToString(), After = Twips(format.SpaceAfter).ToString() },
                new W.Justification { Val = format.Alignment == HorizontalAlignment.Center ? W.JustificationValues.Center : W.JustificationValues.Left });

            var result = new W.Paragraph(properties);
            foreach (var inline in paragraph.Inlines)
            {
                var run = inline as Run;
                var character = run?.CharacterFormat ?? ((Field)inline).CharacterFormat;
                var content = new W.Run(
                    new W.RunProperties(
                        new W.RunFonts { Ascii = character.FontName, HighAnsi = character.FontName },
                        new W.Bold { Val = character.Bold },
                        new W.Italic { Val = character.Italic },
                        new W.FontSize { Val = ((int)(character.Size * 2)).ToString() },
                        new W.Underline { Val = character.UnderlineStyle == UnderlineType.Single ? W.UnderlineValues.Single : W.UnderlineValues.None }),
                    new W.Text(run?.Text ?? "1") { Space = SpaceProcessingModeValues.Preserve });
                result.Append(run != null ? (OpenXmlElement)content : new W.SimpleField(content) { Instruction = " PAGE " });
            }
            return result;
        }

        private static OpenXmlElement Table(Table table, double width)
        {
            var widths = table.ColumnWidths(width);
            var result = new W.Table(
                new W.TableProperties(
                    new W.TableWidth { Type = W.TableWidthUnitValues.Dxa, Width = Twips(widths.Sum()).ToString() },
                    new W.TableLayout { Type = W.TableLayoutValues.Fixed }),
                new W.TableGrid(widths.Select(column => new W.GridColumn { Width = Twips(column).ToString() })));

            for (int r = 0; r < table.Rows.Count; r++)
            {
                var row = new W.TableRow();
                var height = table.Rows[r].RowFormat.Height;
                if (height != null)
                {
                    row.Append(new W.TableRowProperties(new W.TableRowHeight { Val = (uint)Twips(height.Value), HeightType = W.HeightRuleValues.Exact }));
                }

                int column = 0;
                foreach (var cell in table.Rows[r].Cells)
                {
                    int start = column, index = r;
                    var padding = cell.CellFormat.Padding;
                    var background = table.CellBackground(cell);
                    var properties = new W.TableCellProperties(
                        new W.TableCellWidth { Type = W.TableWidthUnitValues.Dxa, Width = Twips(widths.Skip(column).Take(cell.ColumnSpan).Sum()).ToString() },
                        new W.GridSpan { Val = cell.ColumnSpan },
                        Borders<W.TableCellBorders>(side => table.CellBorder(index, start, cell, side)));
                    if (!background.IsEmpty)
                    {
                        properties.Append(Shading(background));
                    }
                    properties.Append(new W.TableCellMargin(
                        new W.TopMargin { Width = Twips(padding.Top).ToString(), Type = W.TableWidthUnitValues.Dxa },
                        new W.LeftMargin { Width = Twips(padding.Left).ToString(), Type = W.TableWidthUnitValues.Dxa },
                        new W.BottomMargin { Width = Twips(padding.Bottom).ToString(), Type = W.TableWidthUnitValues.Dxa },
                        new W.RightMargin { Width = Twips(padding.Right).ToString(), Type = W.TableWidthUnitValues.Dxa }));

                    var content = Blocks(cell.Blocks, width).ToList();
                    if (content.Count == 0 || content.Last() is W.Table)
                    {
                        content.Add(new W.Paragraph());
                    }
                    row.Append(new W.TableCell(new OpenXmlElement[] { properties }.Concat(content)));
                    column += cell.ColumnSpan;
                }
                result.Append(row);
            }
            return result;
        }

        /// <summary>
        /// The four sides, each the given border or none.
        /// </summary>
        private static T Borders<T>(Func<MultipleBorderTypes, Border> border) where T : OpenXmlCompositeElement, new()
        {
            var borders = new T();
            borders.Append(
                Border<W.TopBorder>(border(MultipleBorderTypes.Top)),
                Border<W.LeftBorder>(border(MultipleBorderTypes.Left)),
                Border<W.BottomBorder>(border(MultipleBorderTypes.Bottom)),
                Border<W.RightBorder>(border(MultipleBorderTypes.Right)));
            return borders;
        }

        private static T Border<T>(Border border) where T : W.BorderType, new() =>
            border != null && border.Visible
                ? new T { Val = W.BorderValues.Single, Size = (uint)Math.Round(border.Width * 8), Color = border.Color.Hex, Space = 0 }
                : new T { Val = W.BorderValues.Nil };

        private static W.Shading Shading(Color color) => new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = color.Hex };

        private static int Twips(double points) => (int)Math.Round(points * 20);
    }
}
