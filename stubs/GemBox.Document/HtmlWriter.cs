// Stand-in for the GemBox.Document library: writes the model as one HTML page (the first-page
// header, the body and the footer, formats as inline CSS) and as MHTML. Written from PelvaLix's
// own calls: see Model.cs.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using GemBox.Document.Tables;

namespace GemBox.Document
{
    internal static class HtmlWriter
    {
        internal static string Html(DocumentModel model)
        {
            var html = new StringBuilder("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"></head>\n<body>\n");
            foreach (var section in model.Sections)
            {
                html.Append("<div style=\"width:" + Pt(section.PageSetup.TextWidth) + "\">\n");
                var header = section.FirstPageHeader;
                Write(html, header?.Blocks, section.PageSetup.TextWidth);
                Write(html, section.Blocks, section.PageSetup.TextWidth);
                Write(html, section.Find(HeaderFooterType.FooterDefault)?.Blocks, section.PageSetup.TextWidth);
                html.Append("</div>\n");
            }
            return html.Append("</body>\n</html>\n").ToString();
        }

        /// <summary>
        /// The HTML page as a one-part MIME document.
        /// </summary>
        internal static string Mhtml(DocumentModel model)
        {
            const string boundary = "----=_NextPart_PelvaLix";
            return "MIME-Version: 1.0\r\nContent-Type: multipart/related; type=\"text/html\"; boundary=\"" + boundary + "\"\r\n\r\n" +
                "--" + boundary + "\r\nContent-Type: text/html; charset=\"utf-8\"\r\nContent-Transfer-Encoding: 8bit\r\nContent-Location: report.html\r\n\r\n" +
                Html(model).Replace("\n", "\r\n") + "\r\n--" + boundary + "--\r\n";
        }

        private static void Write(StringBuilder html, IEnumerable<Block> blocks, double width)
        {
            foreach (var block in blocks ?? Enumerable.Empty<Block>())
            {
                if (block is Paragraph paragraph)
                {
                    Write(html, paragraph);
                }
                else
                {
                    Write(html, (Table)block, width);
                }
            }
        }

        private static void Write(StringBuilder html, Paragraph paragraph)
        {
            var format = paragraph.ParagraphFormat;
            html.Append("<p style=\"white-space:pre-wrap;margin:" + Pt(format.SpaceBefore) + " 0 " + Pt(format.SpaceAfter) + " 0");
            html.Append(format.Alignment == HorizontalAlignment.Center ? ";text-align:center" : "");
            html.Append(Background(format.BackgroundColor) + BorderCss(side => format.Borders[side]) + "\">");
            // HTML has no pages: a page field writes nothing.
            foreach (var run in paragraph.Inlines.OfType<Run>())
            {
                var character = run.CharacterFormat;
                html.Append("<span style=\"font-family:'" + character.FontName + "';font-size:" + Pt(character.Size));
                html.Append((character.Bold ? ";font-weight:bold" : "") + (character.Italic ? ";font-style:italic" : ""));
                html.Append(character.UnderlineStyle == UnderlineType.Single ? ";text-decoration:underline" : "");
                html.Append("\">" + WebUtility.HtmlEncode(run.Text) + "</span>");
            }
            html.Append("</p>\n");
        }

        private static void Write(StringBuilder html, Table table, double width)
        {
            var widths = table.ColumnWidths(width);
            html.Append("<table style=\"border-collapse:collapse;table-layout:fixed;width:" + Pt(widths.Sum()) + Background(table.TableFormat.BackgroundColor) + "\">\n");
            for (int r = 0; r < table.Rows.Count; r++)
            {
                var height = table.Rows[r].RowFormat.Height;
                html.Append(height == null ? "<tr>" : "<tr style=\"height:" + Pt(height.Value) + "\">");
                int column = 0;
                foreach (var cell in table.Rows[r].Cells)
                {
                    var format = cell.CellFormat;
                    int start = column, index = r;
                    html.Append("<td colspan=\"" + cell.ColumnSpan + "\" style=\"box-sizing:border-box;vertical-align:top;overflow:hidden;width:" + Pt(widths.Skip(column).Take(cell.ColumnSpan).Sum()));
                    html.Append(";padding:" + Pt(format.Padding.Top) + " " + Pt(format.Padding.Right) + " " + Pt(format.Padding.Bottom) + " " + Pt(format.Padding.Left));
                    html.Append(Background(format.BackgroundColor) + BorderCss(side => table.CellBorder(index, start, cell, side)) + "\">\n");
                    Write(html, cell.Blocks, width);
                    html.Append("</td>");
                    column += cell.ColumnSpan;
                }
                html.Append("</tr>\n");
            }
            html.Append("</table>\n");
        }

        private static string BorderCss(System.Func<MultipleBorderTypes, Border> border)
        {
            var css = new StringBuilder();
            foreach (var side in Borders.Sides.Take(4))
            {
                var line = border(side);
                if (line != null && line.Visible)
                {
                    css.Append(";border-" + side.ToString().ToLowerInvariant() + ":" + Pt(line.Width) + " solid #" + line.Color.Hex);
                }
            }
            return css.ToString();
        }

        private static string Background(Color color) => color.IsEmpty ? "" : ";background-color:#" + color.Hex;

        private static string Pt(double points) => points.ToString("0.##", CultureInfo.InvariantCulture) + "pt";
    }
}
