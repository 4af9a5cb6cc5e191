// Stand-in for the GemBox.Document library, which no registry here serves. Written from
// PelvaLix's own calls: it holds only the types and members that src/ uses, and the writers
// beside it (one per output format) read what this model holds.
using System;
using System.Collections.Generic;
using System.IO;
using GemBox.Document.Tables;
using SixLabors.ImageSharp;

namespace GemBox.Document
{
    public static class ComponentInfo
    {
        /// <summary>
        /// There is no licence server behind this stand-in: every key is refused.
        /// </summary>
        public static void SetLicense(string serialKey)
        {
            // Every key throws in this stub, valid ones included, unlike GemBox.Document, whose
            // SetLicense accepts a valid serial key or its free-mode key.
            throw new InvalidOperationException("The licence key \"" + serialKey + "\" is not valid.");
        }
    }

    public sealed class DocumentModel
    {
        public List<Section> Sections { get; } = new List<Section>();

        /// <summary>
        /// Saves the document in the format that the path's extension names.
        /// </summary>
        public void Save(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".pdf":
                    PdfWriter.Render(this).Save(path);
                    break;
                case ".xps":
                    PdfWriter.Convert(this, "-sDEVICE=xpswrite", path);
                    break;
                case ".docx":
                case ".docm":
                case ".dotx":
                case ".dotm":
                    WordWriter.Save(this, path);
                    break;
                case ".html":
                case ".htm":
                    File.WriteAllText(path, HtmlWriter.Html(this));
                    break;
                case ".mhtml":
                case ".mht":
                    File.WriteAllText(path, HtmlWriter.Mhtml(this));
                    break;
                case ".rtf":
                    File.WriteAllText(path, RtfWriter.Rtf(this));
                    break;
                default:
                    // Any other extension throws here, such as .txt, .odt or a picture extension,
                    // all of which GemBox.Document can save from the path alone.
                    throw new NotSupportedException("Saving as \"" + Path.GetExtension(path) + "\" is not supported.");
            }
        }

        /// <summary>
        /// Saves page options.PageNumber (zero-based) as a picture in the format of the path's extension.
        /// </summary>
        public void Save(string path, ImageSaveOptions options)
        {
            var page = Path.GetTempFileName();
            try
            {
                var number = options.PageNumber + 1;
                PdfWriter.Convert(this, "-sDEVICE=png16m -r96 -dFirstPage=" + number + " -dLastPage=" + number, page);
                using (var image = Image.Load(page))
                {
                    // The picture format here comes only from the path's extension, through
                    // ImageSharp, at a fixed 96 dpi. In GemBox.Document, ImageSaveOptions also
                    // carries the format and resolution.
                    image.Save(path);
                }
            }
            finally
            {
                File.Delete(page);
            }
        }

        /// <summary>
        /// The pages of the same layout as the PDF's.
        /// </summary>
        public DocumentPaginator GetPaginator() => new DocumentPaginator(PdfWriter.Render(this).PageCount);
    }

    /// <summary>
    /// The pages of the laid-out document; Pages holds their numbers, starting at 1.
    /// </summary>
    public sealed class DocumentPaginator
    {
        internal DocumentPaginator(int pageCount)
        {
            for (int i = 1; i <= pageCount; i++)
            {
                Pages.Add(i);
            }
        }

        /// <summary>
        /// Pages holds plain page numbers in this stub. GemBox.Document's paginator holds page
        /// objects that can themselves be rendered or saved.
        /// </summary>
        public IList<int> Pages { get; } = new List<int>();
    }

    public sealed class ImageSaveOptions
    {
        public int PageNumber { get; set; }
    }

    public sealed class Section
    {
        /// <summary>
        /// The document argument is ignored here, as it is in the other element constructors below.
        /// GemBox.Document ties each new element to the document it is given.
        /// </summary>
        public Section(DocumentModel document) { }

        public PageSetup PageSetup { get; set; } = new PageSetup();
        public List<HeaderFooter> HeadersFooters { get; } = new List<HeaderFooter>();
        public List<Block> Blocks { get; } = new List<Block>();

        internal HeaderFooter Find(HeaderFooterType type) => HeadersFooters.Find(hf => hf.HeaderFooterType == type);

        /// <summary>
        /// The header of the first page: HeaderFirst, else HeaderDefault.
        /// </summary>
        internal HeaderFooter FirstPageHeader => Find(HeaderFooterType.HeaderFirst) ?? Find(HeaderFooterType.HeaderDefault);
    }

    public sealed class PageSetup
    {
        /// <summary>
        /// A4, in points.
        /// </summary>
        internal const double PageWidth = 595.3, PageHeight = 841.9;

        public PageMargins PageMargins { get; set; } = new PageMargins();

        internal double TextWidth => PageWidth - PageMargins.Left - PageMargins.Right;
    }

    public sealed class PageMargins
    {
        public double Top { get; set; } = 72;
        public double Bottom { get; set; } = 72;
        public double Gutter { get; set; }
        /// <summary>
        /// Left and right margins can't be set in this stub, unlike in GemBox.Document, and it has
        /// no separate header and footer distances.
        /// </summary>
        internal double Left => 72 + Gutter;
        internal const double Right = 72;
    }

    public enum HeaderFooterType { HeaderFirst, HeaderDefault, FooterDefault }

    public sealed class HeaderFooter
    {
        public HeaderFooter(DocumentModel document, HeaderFooterType type, params Block[] blocks)
        {
            HeaderFooterType = type;
            Blocks.AddRange(blocks);
        }

        public HeaderFooterType HeaderFooterType { get; }
        public List<Block> Blocks { get; } = new List<Block>();
    }

    public abstract class Block
    {
    }

    public abstract class Inline
    {
        internal abstract Inline Clone();
    }

    public sealed class Paragraph : Block
    {
        public Paragraph(DocumentModel document, params Inline[] inlines)
        {
            Inlines.AddRange(inlines);
        }

        public List<Inline> Inlines { get; } = new List<Inline>();
        public ParagraphFormat ParagraphFormat { get; set; } = new ParagraphFormat();

        /// <summary>
        /// Copies the paragraph's format, and with recursive also its content.
        /// </summary>
        public Paragraph Clone(bool recursive)
        {
            var clone = new Paragraph(null) { ParagraphFormat = ParagraphFormat.Clone() };
            if (recursive)
            {
                Inlines.ForEach(inline => clone.Inlines.Add(inline.Clone()));
            }
            return clone;
        }
    }

    public sealed class Run : Inline
    {
        public Run(DocumentModel document, string text)
        {
            Text = text;
        }

        public string Text { get; set; }
        public CharacterFormat CharacterFormat { get; set; } = new CharacterFormat();

        internal override Inline Clone() => new Run(null, Text) { CharacterFormat = CharacterFormat.Clone() };
    }

    public enum FieldType { Page }

    public sealed class Field : Inline
    {
        public Field(DocumentModel document, FieldType fieldType)
        {
            FieldType = fieldType;
        }

        public FieldType FieldType { get; }
        public CharacterFormat CharacterFormat { get; set; } = new CharacterFormat();

        internal override Inline Clone() => new Field(null, FieldType) { CharacterFormat = CharacterFormat.Clone() };
    }

    public enum UnderlineType { None, Single }

    public sealed class CharacterFormat
    {
        public string FontName { get; set; } = "Arial";
        public double Size { get; set; } = 11;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public UnderlineType UnderlineStyle { get; set; }

        public CharacterFormat Clone() => (CharacterFormat)MemberwiseClone();
    }

    public enum HorizontalAlignment { Left, Center }

    public sealed class ParagraphFormat
    {
        public HorizontalAlignment Alignment { get; set; }
        public double SpaceBefore { get; set; }
        public double SpaceAfter { get; set; }
        public Color BackgroundColor { get; set; }
        public Borders Borders { get; private set; } = new Borders();

        public ParagraphFormat Clone()
        {
            var clone = (ParagraphFormat)MemberwiseClone();
            clone.Borders = Borders.Clone();
            return clone;
        }
    }

    public struct Color
    {
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color White = new Color(255, 255, 255);
        public static readonly Color Empty = default(Color);

        private readonly bool _set;

        /// <summary>
        /// rgb is 0xRRGGBB.
        /// </summary>
        public Color(int rgb) : this((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb) { }

        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            _set = true;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public bool IsEmpty => !_set;

        internal string Hex => $"{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// Inner distances in points, given left, top, right, bottom.
    /// </summary>
    public sealed class Padding
    {
        public Padding(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public enum BorderStyle { None, Single }

    [Flags]
    public enum MultipleBorderTypes
    {
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        /// <summary>The lines between a table's cells.</summary>
        Inside = 16,
        All = Left | Right | Top | Bottom | Inside
    }

    public sealed class Border
    {
        internal Border(BorderStyle style, Color color, double width)
        {
            Style = style;
            Color = color;
            Width = width;
        }

        public BorderStyle Style { get; }
        public Color Color { get; }
        public double Width { get; }
        internal bool Visible => Style != BorderStyle.None && Width > 0;
    }

    /// <summary>
    /// The borders set per side. A side that is not set falls back to what encloses it (a
    /// cell's to its table's); one set to BorderStyle.None hides it.
    /// </summary>
    public sealed class Borders
    {
        internal static readonly MultipleBorderTypes[] Sides =
        {
            MultipleBorderTypes.Left, MultipleBorderTypes.Right, MultipleBorderTypes.Top, MultipleBorderTypes.Bottom, MultipleBorderTypes.Inside
        };

        private Dictionary<MultipleBorderTypes, Border> _sides = new Dictionary<MultipleBorderTypes, Border>();

        public void ClearBorders() => _sides.Clear();

        public void SetBorders(MultipleBorderTypes types, BorderStyle style, Color color, double width)
        {
            foreach (var side in Sides)
            {
                if ((types & side) != 0)
                {
                    _sides[side] = new Border(style, color, width);
                }
            }
        }

        public void Add(MultipleBorderTypes types, BorderStyle style, Color color, double width) => SetBorders(types, style, color, width);

        /// <summary>
        /// The border set on that one side, or null.
        /// </summary>
        internal Border this[MultipleBorderTypes side] => _sides.TryGetValue(side, out var border) ? border : null;

        internal Borders Clone() => new Borders { _sides = new Dictionary<MultipleBorderTypes, Border>(_sides) };
    }
}
