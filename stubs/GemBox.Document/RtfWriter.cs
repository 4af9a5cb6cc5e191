// Stand-in for the GemBox.Document library: writes the model as RTF, with its font and colour
// tables, the first-page and default headers and the footer. Written from PelvaLix's own calls:
// see Model.cs.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GemBox.Document.Tables;

namespace GemBox.Document
{
    internal sealed class RtfWriter
    {
        private readonly List<string> _fonts = new List<string>();
        private readonly List<string> _colors = new List<string>();

        internal static string Rtf(DocumentModel model) => new RtfWriter().Write(model);

        private string Write(DocumentModel model)
        {
            var body = new StringBuilder();
            foreach (var section in model.Sections)
            {
                var margins = section.PageSetup.PageMargins;
                body.Append("\\sectd\\titlepg\\pgwsxn" + Twips(PageSetup.PageWidth) + "\\pghsxn" + Twips(PageSetup.PageHeight));
                body.Append("\\marglsxn" + Twips(margins.Left) + "\\margrsxn" + Twips(PageMargins.Right) + "\\margtsxn" + Twips(margins.Top) + "\\margbsxn" + Twips(margins.Bottom));
                body.Append("\\headery" + Twips(margins.Top) + "\\footery" + Twips(margins.Bottom) + "\n");
                var first = section.FirstPageHeader;
                var footer = section.Find(HeaderFooterType.FooterDefault);
                // The first page reuses the default footer here, because this stub has no
                // first-page footer type, while GemBox.Document also has first-page footers and
                // even-page headers and footers.
                foreach (var part in new[] { ("headerf", first), ("header", section.Find(HeaderFooterType.HeaderDefault)), ("footerf", footer), ("footer", footer) })
                {
                    body.Append("{\\" + part.Item1 + "\n");
                    Write(body, part.Item2?.Blocks, section.PageSetup.TextWidth);
                    body.Append("\\pard\\par}\n");
                }
                Write(body, section.Blocks, section.PageSetup.TextWidth);
            }
            return "{\\rtf1\\ansi\\deff0\n{\\fonttbl" + string.Concat(_fonts.Select((font, i) => "{\\f" + i + " " + font + ";}")) + "}\n" +
                "{\\colortbl;" + string.Concat(_colors) + "}\n" + body + "\\pard\\par}\n";
        }

        private void Write(StringBuilder rtf, IEnumerable<Block> blocks, double width, bool inTable = false)
        {
            foreach (var block in blocks ?? Enumerable.Empty<Block>())
            {
                if (block is Paragraph paragraph)
                {
                    Write(rtf, paragraph, inTable);
                }
                else
                {
                    Write(rtf, (Table)block, width);
                }
            }
        }

        private void Write(StringBuilder rtf, Paragraph paragraph, bool inTable)
        {
            var format = paragraph.ParagraphFormat;
            rtf.Append("\\pard\\plain" + (inTable ? "\\intbl" : "") + (format.Alignment == HorizontalAlignment.Center ? "\\qc" : "\\ql"));
            rtf.Append("\\sb" + Twips(format.SpaceBefore) + "\\sa" + Twips(format.SpaceAfter));
            rtf.Append(format.BackgroundColor.IsEmpty ? "" : "\\cbpat" + Color(format.BackgroundColor));
            rtf.Append(Borders("\\brdr", side => format.Borders[side]));
            foreach (var inline in paragraph.Inlines)
            {
                var run = inline as Run;
                var character = run?.CharacterFormat ?? ((Field)inline).CharacterFormat;
                rtf.Append("{\\f" + Font(character.FontName) + "\\fs" + (int)(character.Size * 2) + (character.Bold ? "\\b" : "") + (character.Italic ? "\\i" : ""));
                rtf.Append((character.UnderlineStyle == UnderlineType.Single ? "\\ul" : "") + " ");
                rtf.Append(run != null ? Escape(run.Text) : "{\\field{\\*\\fldinst PAGE}{\\fldrslt 1}}");
                rtf.Append("}");
            }
            rtf.Append(inTable ? "" : "\\par\n");
        }

        private void Write(StringBuilder rtf, Table table, double width)
        {
            var widths = table.ColumnWidths(width);
            for (int r = 0; r < table.Rows.Count; r++)
            {
                var row = table.Rows[r];
                rtf.Append("\\trowd\\trgaph0" + (row.RowFormat.Height == null ? "" : "\\trrh-" + Twips(row.RowFormat.Height.Value)));
                int column = 0;
                foreach (var cell in row.Cells)
                {
                    int start = column, index = r;
                    var background = table.CellBackground(cell);
                    rtf.Append(background.IsEmpty ? "" : "\\clcbpat" + Color(background));
                    rtf.Append(Borders("\\clbrdr", side => table.CellBorder(index, start, cell, side)));
                    column += cell.ColumnSpan;
                    rtf.Append("\\cellx" + Twips(widths.Take(column).Sum()));
                }
                rtf.Append("\n");
                foreach (var cell in row.Cells)
                {
                    Write(rtf, cell.Blocks.Count > 0 ? cell.Blocks : new List<Block> { new Paragraph(null) }, width, true);
                    rtf.Append("\\cell\n");
                }
                rtf.Append("\\row\n");
            }
        }

        /// <summary>
        /// The border control words for each visible side, after a prefix (\brdr or \clbrdr).
        /// </summary>
        private string Borders(string prefix, System.Func<MultipleBorderTypes, Border> border)
        {
            var rtf = new StringBuilder();
            foreach (var side in Document.Borders.Sides.Take(4))
            {
                var line = border(side);
                if (line != null && line.Visible)
                {
                    rtf.Append(prefix + side.ToString().ToLowerInvariant()[0] + "\\brdrs\\brdrw" + Twips(line.Width) + "\\brdrcf" + Color(line.Color));
                }
            }
            return rtf.ToString();
        }

        private int Font(string name)
        {
            if (!_fonts.Contains(name))
            {
                _fonts.Add(name);
            }
            return _fonts.IndexOf(name);
        }

        /// <summary>
        /// The colour's index in the colour table, whose entry 0 is the default colour.
        /// </summary>
        private int Color(Color color)
        {
            var entry = "\\red" + color.R + "\\green" + color.G + "\\blue" + color.B + ";";
            if (!_colors.Contains(entry))
            {
                _colors.Add(entry);
            }
            return _colors.IndexOf(entry) + 1;
        }

        private static string Escape(string text) =>
            string.Concat(text.Select(c => c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? "\\u" + (short)c + "?" : c.ToString()));

        private static int Twips(double points) => (int)System.Math.Round(points * 20);
    }
}
