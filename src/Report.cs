/*
 * Turns a plain-text report into a formatted GemBox document and saves it. The input has "key:
 * value" header lines up to a "===" line, then one caption line, then tab-separated body lines.
 * Lazily cached properties split the input into these parts. The header values fill a first-page
 * header, a title-only header for later pages and a footer with page numbers, and the body lines
 * fill one table. The constructor reads the arguments, checks the headers and builds the whole
 * document, setting IsDone only when every step finishes, so a caller should check IsDone before
 * calling Save, which writes the output and may open it in Internet Explorer.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using GemBox.Document;
using GemBox.Document.Tables;

namespace PelvaLix
{
    /// <summary>
    /// Each instance handles one input file, but bodyFont and the format objects below are static,
    /// so every instance in the process shares them.
    /// </summary>
    internal class Report
    {
        /// <summary>
        /// A third command-line argument replaces this value, and because it is static the new font
        /// stays in effect for any Report created later.
        /// </summary>
        private static string bodyFont = "Courier New";
        /// <summary>
        /// Built with the font current when the type loads; the constructor rebuilds it after
        /// reading the arguments, because changing bodyFont alone leaves this already-built format
        /// unchanged.
        /// </summary>
        private static CharacterFormat _cfDefault = new CharacterFormat { FontName = bodyFont };

        /// <summary>
        /// Grey background of the title, the footer lines and the "No"/"Results" column header.
        /// </summary>
        private static readonly Color _cHeaderFooter = new Color(220, 220, 220);
        private static readonly Color _cResultHeader = new Color(255, 255, 150);
        /// <summary>
        /// Pale yellow fill of the empty number column in plain body rows.
        /// </summary>
        private static readonly Color _cLineNumberColumn = new Color(255, 255, 200);

        private static readonly Random _random = new Random(12345);

        /// <summary>
        /// Compact cell padding: 2 on one side and 0 on the other three, shared by most cells so
        /// that rows stay tight.
        /// </summary>
        private static readonly Padding _pNoPadding = new Padding(0, 2, 0, 0);

        /// <summary>
        /// No space before or after; almost every cell paragraph gets a clone of this so that table
        /// rows sit close together.
        /// </summary>
        private static readonly ParagraphFormat _pNoSpaceAround = new ParagraphFormat
        {
            SpaceAfter = 0,
            SpaceBefore = 0,
        };
        private static readonly ParagraphFormat _pNoSpaceAroundCenterAligned = new ParagraphFormat
        {
            SpaceAfter = 0,
            SpaceBefore = 0,
            Alignment = HorizontalAlignment.Center
        };
        /// <summary>
        /// Base format for the title, the footer text and the page-number line: grey, centered and
        /// with no spacing. Its borders are set in CreateHeaderAndFooter, so only clones taken
        /// after that call carry them.
        /// </summary>
        private static readonly ParagraphFormat _pfHeader = new ParagraphFormat
        {
            BackgroundColor = _cHeaderFooter,
            Alignment = HorizontalAlignment.Center,
            SpaceBefore = 0,
            SpaceAfter = 0
        };

        /// <summary>
        /// Caption style for the operator/site block; the values under these captions use the two
        /// formats below, at 14 and 12 points.
        /// </summary>
        private static readonly CharacterFormat _cfHeaderTop = new CharacterFormat
        {
            Bold = true,
            Italic = true,
            UnderlineStyle = UnderlineType.Single,
            Size = headerTopFontSize,
        };

        private static readonly CharacterFormat _cfHeaderTopValue1 = new CharacterFormat { Bold = true, Size = headerTopValue1FontSize };
        private static readonly CharacterFormat _cfHeaderTopValue2 = new CharacterFormat { Bold = true, Size = headerTopValue2FontSize };

        /// <summary>
        /// Caption style for the instruments block; _cfHeaderBottomData gives the matching values
        /// the same 10-point size without the emphasis.
        /// </summary>
        private static readonly CharacterFormat _cfHeaderBottom = new CharacterFormat
        {
            Bold = true,
            Italic = true,
            UnderlineStyle = UnderlineType.Single,
            Size = headerBottomFontSize
        };

        private static readonly CharacterFormat _cfHeaderBottomData = new CharacterFormat
        {
            Size = headerBottomFontSize,
        }; 

        /// <summary>
        /// Full-width table format, cloned by the header tables and assigned directly in
        /// CreateBodyHeader.
        /// </summary>
        private static readonly TableFormat _tfDefault = new TableFormat() { PreferredWidth = new TableWidth(100, TableWidthUnit.Percentage) };
        /// <summary>
        /// Cell format with the compact padding, cloned for the caption cells of the instruments
        /// table.
        /// </summary>
        private static readonly TableCellFormat _tcfDefault = new TableCellFormat() { Padding = _pNoPadding };

        /// <summary>
        /// Keys that must all be present before anything is built. They are matched exactly as
        /// written, so the spaced "Operator value_1", "Operator value_2" and "TestSite value_1"
        /// must appear in the file beside the underscored "TestSite_value_2". "===" is listed too,
        /// so the separator counts as a required key, and the whole list is shown when headers are
        /// missing.
        /// </summary>
        private static readonly string[] requiredHeaders = new[]
        {
            "Title_caption",
            "Operator_caption",
            "Operator value_1",
            "Operator value_2",
            "TestSite_caption",
            "TestSite value_1",
            "TestSite_value_2",
            "InstrumentsData_caption",
            "Type_caption",
            "Type_value",
            "Model_caption",
            "Model_value",
            "SerialNo_caption",
            "SerialNo_value",
            "Producer_caption",
            "Producer_value",
            "ReportCreatedOn_caption",
            "ReportCreatedOn_value",
            "Comment_caption",
            "Footer_value",
            "Page_caption",
            "==="
        };

        /// <summary>
        /// Input path, taken from the first argument.
        /// </summary>
        private readonly string fileIn;
        /// <summary>
        /// Output path: the second argument, or, when only one argument is given, the input path
        /// with its last extension replaced by ".pdf".
        /// </summary>
        private readonly string fileOut;
        /// <summary>
        /// Output path without its last extension, e.g. "out/report.png" gives "out/report"; Save
        /// appends page numbers to it for image output.
        /// </summary>
        private string fileOutName => fileOut?.Substring(0, fileOut.LastIndexOf('.')) ?? "";
        /// <summary>
        /// Lower-cased text after the last dot, e.g. "Report.PDF" gives "pdf". It selects image
        /// output in Save and the openable types in TryOpenWithIE.
        /// </summary>
        private string fileOutExtension => fileOut?.Substring(fileOut.LastIndexOf('.') + 1).ToLower() ?? "";
        /// <summary>
        /// An extension in this list makes Save write one image file per page instead of a single
        /// document.
        /// </summary>
        private bool IsPictureOutput => new List<string> { "jpeg", "jpg", "gif", "png", "bmp", "tiff", "wmp" }.Contains(fileOutExtension);

        /// <summary>
        /// Set to true only at the end of the constructor, after the document is fully built; every
        /// early return leaves it false.
        /// </summary>
        public bool IsDone { get; set; }

        /// <summary>
        /// The document and its only section are created only after the headers pass validation, so
        /// they stay null when the constructor returns early.
        /// </summary>
        private readonly DocumentModel _document;
        private readonly Section _section;
        private string _lastResultType;

        /// <summary>
        /// Arguments are the input path, an optional output path and an optional body font name.
        /// Each failed check goes to Messages and returns, except a file with no "===" line, which
        /// throws from IsHeaderValid.
        /// </summary>
        public Report(string[] args)
        {
            IsDone = false;
            if (args.Length == 0)
            {
                Messages.Missing_parameters();
                return;
            }
            else if (args.Length == 1)
            {
                // With one argument the missing output is reported, but processing goes on with a
                // derived name, e.g. "data/in.txt" becomes "data/in.pdf".
                Messages.Missing_output();
                fileIn = args[0];
                fileOut = fileIn.Substring(0, fileIn.LastIndexOf('.')) + ".pdf";
            }
            else if (args.Length > 1)
            {
                fileIn = args[0];
                fileOut = args[1];
            }

            // Only an argument count of exactly three sets the font; with four or more arguments
            // the font argument is not read at all.
            if (args.Length == 3)
            {
                bodyFont = args[2];
            }


            // The input must exist before its header lines can be parsed.
            if (!File.Exists(fileIn))
            {
                Messages.Missing_input(fileIn);
                return;
            }

            // Rebuilt here because the static initializer captured the font before the argument
            // could change it.
            _cfDefault = new CharacterFormat { FontName = bodyFont };
            // Reading this property parses the header lines and caches them for the builders
            // below; it throws when the file has no "===" line.
            if (!IsHeaderValid)
            {
                return;
            }

            // GemBox needs its license call before any document object is created.
            ComponentInfo.SetLicense("YOUR-LICENSE-KEY");

            // The section must exist before the builders run, since the headers are written into
            // _section and the body into _document.Sections[0].
            _document = new DocumentModel();
            _section = new Section(_document);
            _document.Sections.Add(_section);
            // Headers and footers are built before the body; both read the cached
            // DocumentProperties.
            CreateHeaderAndFooter();
            CreateBody();

            IsDone = true;
        }

        #region Input file Content

        /// <summary>
        /// Seconds DeleteFile waits between failed delete attempts.
        /// </summary>
        private const int waitDelete = 5;

        /// <summary>
        /// The width of the "No" header cell, in points.
        /// </summary>
        private const int lineNumberWidth = 30;

        /// <summary>
        /// Point sizes of the captions and the two value lines in the operator/site header table.
        /// </summary>
        private const int headerTopFontSize = 12;
        private const int headerTopValue1FontSize = 14;
        private const int headerTopValue2FontSize = 12;

        private const int headerBottomFontSize = 10;

        /// <summary>
        /// Input lines cached on first read and reused by DocumentProperties and DocumentBody, so
        /// the file is read only once.
        /// </summary>
        private string[] _inputFileContent;
        private string[] InputFileContent
        {
            get
            {
                if (_inputFileContent != null)
                {
                    return _inputFileContent;
                }

                Messages.Read_begin(fileIn);
                // A missing file gives an empty array rather than an exception, which makes
                // DocumentProperties report missing headers.
                _inputFileContent = File.Exists(fileIn) ? File.ReadAllLines(fileIn) : new string[0];

                return _inputFileContent;
            }
        }

        private Dictionary<string, string> _documentProperties;
        /// <summary>
        /// Parses the lines before the first "===". Each line is split at its first colon only and
        /// both sides are trimmed, so "Model_value: X-1: rev" gives the key "Model_value" and the
        /// value "X-1: rev". A header line without a colon throws when its value part is read, and
        /// a repeated key throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, string> DocumentProperties
        {
            get
            {
                if (_documentProperties != null)
                {
                    return _documentProperties;
                }

                _documentProperties = new Dictionary<string, string>();

                // Without a separator the headers can't be told apart from the body, so the full
                // list of expected headers is reported and null is returned.
                if (!InputFileContent.Any(line => line.Equals("===")))
                {
                    Messages.Missing_headers(String.Join(":\r\n", requiredHeaders), "All headers: " + String.Join(", ", requiredHeaders));
                    return null;
                }

                foreach (string line in InputFileContent)
                {
                    if (line.Equals("==="))
                    {
                        // The separator is stored as a key so that the required-keys check finds
                        // it, and parsing stops there.
                        _documentProperties.Add("===", "===");
                        break;
                    }

                    var headerLine = line.Split(new[] { ':' }, 2);
                    var header = headerLine[0].Trim();
                    var value = headerLine[1].Trim();
                    _documentProperties.Add(header, value);
                }


                return _documentProperties;
            }
        }

        /// <summary>
        /// True when every required key is present. A null DocumentProperties throws. Otherwise the
        /// missing keys are joined, e.g. a file lacking Model_value and Page_caption reports
        /// "Model_value, Page_caption".
        /// </summary>
        private bool IsHeaderValid
        {
            get
            {
                if (DocumentProperties == null)
                {
                    throw new Exception("Input file has no headers!");
                }

                if (requiredHeaders.All(rf => DocumentProperties.Keys.Contains(rf)))
                {
                    return true;
                }
                else
                {
                    Messages.Missing_headers(String.Join(":\r\n", requiredHeaders), String.Join(", ", requiredHeaders.Where(rh => !DocumentProperties.Keys.Contains(rh))));
                    return false;
                }

            }
        }

        private string[] _documentBody;
        /// <summary>
        /// Returns the lines after the first "===", except the line right after it, which is the
        /// caption line. For a file of headers, "===", a caption and three data lines, this is the
        /// three data lines. A file that ends at the separator or at the caption gives an empty
        /// array.
        /// </summary>
        private string[] DocumentBody
        {
            get
            {
                if (_documentBody != null)
                {
                    return _documentBody;
                }

                var lines = new List<string>();

                bool captionsPassed = false;

                bool headerPassed = false;
                foreach (string line in InputFileContent)
                {
                    // Only the first "===" changes state; any later "===" is kept as an ordinary
                    // body line.
                    if (!headerPassed && line.Equals("==="))
                    {
                        headerPassed = true;
                        continue;
                    }
                    if (!headerPassed)
                    {
                        continue;
                    }

                    // The single line right after the separator is the caption line and is
                    // dropped.
                    if (!captionsPassed)
                    {
                        captionsPassed = true;
                        continue;
                    }

                    lines.Add(line);
                }

                _documentBody = lines.ToArray();

                return _documentBody;
            }
        }

        #endregion


        #region Private helper methods

        private static Color CalculateColorByString(string s)
        {
            int intCode = 0;
            foreach (char c in s)
            {
                intCode += Convert.ToByte(c);
            }

            intCode = 200 + (intCode % 55);
            int r = intCode;
            int g = intCode;
            int b = intCode;

            int i = _random.Next(1, 6);
            switch (i)
            {
                case 1:
                    r = 200;
                    break;
                case 2:
                    g = 200;
                    break;
                case 3:
                    b = 200;
                    break;
                case 4:
                    r = 200;
                    g = 200;
                    break;
                case 5:
                    g = 200;
                    b = 200;
                    break;
                case 6:
                    r = 200;
                    b = 200;
                    break;
            }

            return new Color((byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Used on each plain body line before its text goes into a cell.
        /// </summary>
        private static string ReplaceSpecialCharacters(string s)
        {
            return s.Replace("�", "°");
        }

        #endregion


        #region Body

        /// <summary>
        /// Builds the table that all body rows are added to. Its one header row has a "No" cell of
        /// fixed width and a "Results" cell spanning two columns, both grey with top and bottom
        /// rules. CreateBody appends every result and body row to this same table.
        /// </summary>
        private Table CreateBodyHeader()
        {
            // The "No" column is lineNumberWidth points wide, and "Results" spans two
            // columns. That lets this single header row sit over the three-cell body rows.
            var table = new Table(_document, new TableRow(_document, new TableCell(_document, new Paragraph(_document, new Run(_document, "No") { CharacterFormat = new CharacterFormat() { Bold = true } }) { ParagraphFormat = _pNoSpaceAroundCenterAligned.Clone() }) { CellFormat = new TableCellFormat() { PreferredWidth = new TableWidth(lineNumberWidth, TableWidthUnit.Point), BackgroundColor = _cHeaderFooter, Padding = _pNoPadding } }, new TableCell(_document, new Paragraph(_document, new Run(_document, "  Results") { CharacterFormat = new CharacterFormat() { Bold = true, } }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { ColumnSpan = 2, CellFormat = new TableCellFormat() { BackgroundColor = _cHeaderFooter, Padding = _pNoPadding } }))
            { TableFormat = _tfDefault };

            // Each cell's borders are cleared and only top and bottom are set back, so no vertical
            // line divides "No" from "Results".
            table.Rows[0].Cells[0].CellFormat.Borders.ClearBorders();
            table.Rows[0].Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 1);
            table.Rows[0].Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Bottom, BorderStyle.Single, Color.Black, 1);

            table.Rows[0].Cells[1].CellFormat.Borders.ClearBorders();
            table.Rows[0].Cells[1].CellFormat.Borders.SetBorders(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 1);
            table.Rows[0].Cells[1].CellFormat.Borders.SetBorders(MultipleBorderTypes.Bottom, BorderStyle.Single, Color.Black, 1);

            table.TableFormat.BackgroundColor = _cHeaderFooter;

            // The outer edges are 2-point sides, matching the frame of the header tables, with
            // 1-point top and bottom.
            table.TableFormat.Borders.ClearBorders();
            table.TableFormat.Borders.Add(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            table.TableFormat.Borders.Add(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);
            table.TableFormat.Borders.Add(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 1);
            table.TableFormat.Borders.Add(MultipleBorderTypes.Bottom, BorderStyle.Single, Color.Black, 1);

            return table;
        }

        /// <summary>
        /// Builds the two rows of one result entry, both filled with the entry's color. The first
        /// row holds the number, the type and the result; the second holds a blank cell, the info
        /// text and another blank cell. It also records the type in _lastResultType.
        /// </summary>
        private TableRow[] CreateResultHeaderRows(string lineNumber, string hexColor, string resultType, string result, string resultInfo)
        {
            // Drops the first character and reads the rest as hexadecimal, so "#FF8000" becomes
            // 0xFF8000. Text that isn't hex makes Int32.Parse throw, and CreateBody wraps that
            // error with the line number.
            var resultColor = new Color(Int32.Parse(hexColor.Substring(1), System.Globalization.NumberStyles.HexNumber));
            _lastResultType = resultType;
            // Every cell gets its own clone, so the per-cell border changes below don't spread to
            // the other cells.
            var cellFormat = new TableCellFormat { BackgroundColor = resultColor, Padding = _pNoPadding };
            var rows = new[]
            {
                new TableRow(_document, new TableCell(_document, new Paragraph(_document, new Run(_document, lineNumber) { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAroundCenterAligned.Clone() }) { CellFormat = cellFormat.Clone() }, new TableCell(_document, new Paragraph(_document, new Run(_document, " " + resultType) { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = cellFormat.Clone() }, new TableCell(_document, new Paragraph(_document, new Run(_document, result) { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = cellFormat.Clone() }),
                new TableRow(_document, new TableCell(_document, new Paragraph(_document, new Run(_document, " ") { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = cellFormat.Clone() }, new TableCell(_document, new Paragraph(_document, new Run(_document, " " + resultInfo) { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = cellFormat.Clone() }, new TableCell(_document, new Paragraph(_document, new Run(_document, " ") { CharacterFormat = _cfDefault.Clone() }) { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = cellFormat.Clone() }),
            };

            // A thin top rule opens the entry, and thin right borders on the first cell of both
            // rows keep the number column apart from the text.
            rows[0].Cells[0].CellFormat.Borders.ClearBorders();
            rows[0].Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 0.5);
            rows[0].Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 0.5);
            rows[0].Cells[1].CellFormat.Borders.ClearBorders();
            rows[0].Cells[1].CellFormat.Borders.SetBorders(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 0.5);

            rows[0].Cells[2].CellFormat.Borders.ClearBorders();
            rows[0].Cells[2].CellFormat.Borders.SetBorders(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 0.5);

            rows[1].Cells[0].CellFormat.Borders.ClearBorders();
            rows[1].Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 0.5);

            rows[1].Cells[1].CellFormat.Borders.ClearBorders();
            rows[1].Cells[2].CellFormat.Borders.ClearBorders();

            return rows;
        }

        /// <summary>
        /// Builds one three-cell data row: an empty pale-yellow number cell, the line text after a
        /// leading space, and the result text. The 2-point left border on the first cell and right
        /// border on the last continue the page frame.
        /// </summary>
        private TableRow CreateBodyRow(string line, string result = "")
        {
            line = ReplaceSpecialCharacters(line);
            var row = new TableRow(_document,
                new TableCell(_document,
                    new Paragraph(_document, new Run(_document, " ") { CharacterFormat = _cfDefault.Clone() })
                    { ParagraphFormat = _pNoSpaceAround.Clone() }) { CellFormat = new TableCellFormat { BackgroundColor = _cLineNumberColumn } },
                new TableCell(_document,
                    new Paragraph(_document, new Run(_document, " " + line) { CharacterFormat = _cfDefault.Clone() })
                    { ParagraphFormat = _pNoSpaceAround.Clone() })
                { CellFormat = new TableCellFormat { BackgroundColor = Color.White, Padding = _pNoPadding } },
                new TableCell(_document,
                    new Paragraph(_document, new Run(_document, result) { CharacterFormat = _cfDefault.Clone() })
                    { ParagraphFormat = _pNoSpaceAround.Clone() })
                { CellFormat = new TableCellFormat { BackgroundColor = Color.White, Padding = _pNoPadding } });

            row.Cells[0].CellFormat.Borders.ClearBorders();
            row.Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            row.Cells[0].CellFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 0.5);

            row.Cells[1].CellFormat.Borders.ClearBorders();

            row.Cells[2].CellFormat.Borders.ClearBorders();
            row.Cells[2].CellFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);

            return row;
        }

        /// <summary>
        /// Turns the body lines into rows of the table from CreateBodyHeader, then adds that table
        /// to the first section. A line whose first tab field is a number and a color separated by
        /// one space opens a result entry. The next line, whatever its content, gives the entry's
        /// info text, and the pair becomes two colored rows. Every other line becomes one plain
        /// row, where six spaces split the text from its result.
        /// </summary>
        private void CreateBody()
        {
            var table = CreateBodyHeader();
            bool startFound = false;
            string lineNumber = null;
            string hexColor = "";
            string resultType = null;
            string resultName = null;
            string resultInfo = null;
            // The last occurrence of these six spaces in a field splits the text from its result.
            const string infoSplitter = "      ";

            // The header lines and "===" (each a key of DocumentProperties) and the caption line
            // come before the body.
            int lineIndex = DocumentProperties.Count + 1;

            try
            {
                foreach (string line in DocumentBody)
                {
                    lineIndex++;
                    // A line with no tab gives a one-element array, so reading firstSplit[1] below
                    // throws and the catch reports this line.
                    string[] firstSplit = line.Split(new[] { '\t' });
                    string[] lineNumberColor = null;
                    // An empty first field, from a line starting with a tab, leaves
                    // lineNumberColor null, so that line becomes a plain row unless it follows an
                    // entry opener.
                    if (!String.IsNullOrEmpty(firstSplit[0]))
                    {
                        lineNumberColor = firstSplit[0].Split(new[] { ' ' });
                    }

                    // && binds tighter than ||, so this is true either for an opener like "12
                    // #FF0000" or for any line right after an opener. A first field of "12" alone
                    // has one space-separated part and so gives a plain row.
                    if (lineNumberColor != null
                        && lineNumberColor.Length == 2
                        && int.TryParse(lineNumberColor[0], out _)
                        || startFound)
                    {
                        if (!startFound)
                        {
                            lineNumber = lineNumberColor[0].Trim();
                            hexColor = lineNumberColor[1].Trim();
                            // For "Voltage check      PASS" the type is "Voltage check" and the
                            // result name is "PASS". A field without the six-space splitter makes
                            // LastIndexOf return -1, and Substring then throws.
                            resultType = firstSplit[1].Substring(0, firstSplit[1].LastIndexOf(infoSplitter, StringComparison.Ordinal));
                            resultName = firstSplit[1].Substring(firstSplit[1].Length - 5);
                            resultName = firstSplit[1].Substring(firstSplit[1].LastIndexOf(infoSplitter, StringComparison.Ordinal) + infoSplitter.Length);
                            startFound = true;
                        }
                        else
                        {
                            // For the second line of an entry only its second tab field is used,
                            // and startFound is reset so that the next line is parsed afresh.
                            resultInfo = firstSplit[1];
                            startFound = false;

                            var resultHeaders = CreateResultHeaderRows(lineNumber, hexColor, resultType, resultName, resultInfo);

                            table.Rows.Add(resultHeaders[0]);
                            table.Rows.Add(resultHeaders[1]);
                        }
                    }
                    else
                    {
                        // With the splitter, "Temp      OK" gives the result "OK" and the row text
                        // "Temp      ", which keeps the six spaces. Without it, the whole field is
                        // the text and the result cell is empty.
                        var hasResult = firstSplit[1].Contains(infoSplitter);
                        string result = hasResult ? firstSplit[1].Substring(firstSplit[1].LastIndexOf(infoSplitter, StringComparison.Ordinal) + infoSplitter.Length) : "";
                        string resultLine = hasResult ? firstSplit[1].Substring(0, firstSplit[1].LastIndexOf(infoSplitter, StringComparison.Ordinal) + infoSplitter.Length) : firstSplit[1];
                        var bodyRow = CreateBodyRow(resultLine, result);
                        table.Rows.Add(bodyRow);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while parsing is rethrown with the input path and the 1-based
                // lineIndex, with the original exception kept as the inner one.
                throw new Exception(string.Format("\r\nERROR in file {0} in line {1}. Verify expected format.", fileIn, lineIndex) +
                    "\r\nEach line of report body is expected to contain at least one tab." +
                    "\r\nIf line starts with a number it must continue with a space and a hex color.", e);
            }

            // The table is added only after every line has been parsed, so a failure leaves the
            // section with no body.
            _document.Sections[0].Blocks.Add(table);
        }

        #endregion
         

        #region Header and footer

        /// <summary>
        /// Builds the two-column, three-row table of the first-page header: captions on top, then
        /// two value lines, with the operator on the left and the test site on the right. Only the
        /// left column is indented by a ten-space run. Inside borders are removed, which leaves
        /// only the 2-point sides of the page frame.
        /// </summary>
        private Table CreateHeaderOperatorAndSite()
        {
            // Extra padding of 10 on the caption row only; the value rows use the compact
            // _pNoPadding.
            var padding = new Padding(0, 10, 0, 0);
            var table = new Table(
                _document,
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["Operator_caption"])
                            { CharacterFormat = _cfHeaderTop.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = padding } },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["TestSite_caption"])
                            { CharacterFormat = _cfHeaderTop.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = padding } }
                ),
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["Operator value_1"])
                            { CharacterFormat = _cfHeaderTopValue1.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = _pNoPadding } },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["TestSite value_1"])
                            { CharacterFormat = _cfHeaderTopValue1.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = _pNoPadding } }
                ),
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["Operator value_2"])
                            { CharacterFormat = _cfHeaderTopValue2.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = _pNoPadding } },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["TestSite_value_2"])
                            { CharacterFormat = _cfHeaderTopValue2.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = _pNoPadding } }
                )
            )
            { TableFormat = _tfDefault.Clone() };
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Inside, BorderStyle.None, Color.Empty, 0);
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);

            return table;
        }

        /// <summary>
        /// Builds a thin separator between the two header blocks. Its first row is 5 points high,
        /// and its middle cell carries a 1-point bottom rule inset by the 25-point outer cells. Its
        /// second row is 1 point high and spans all three columns. The 2-point sides keep the frame
        /// unbroken.
        /// </summary>
        private Table CreateHeaderSpacer()
        {
            var table = new Table(
                _document,
                new TableRow(_document,
                    new TableCell(_document)
                    {
                        CellFormat = new TableCellFormat()
                        {
                            PreferredWidth = new TableWidth(25, TableWidthUnit.Point),
                            Padding = _pNoPadding
                        }
                    },
                    new TableCell(_document),
                    new TableCell(_document)
                    {
                        CellFormat = new TableCellFormat()
                        {
                            PreferredWidth = new TableWidth(25, TableWidthUnit.Point),
                            Padding = _pNoPadding
                        }
                    }
                )
                {
                    // An exact height keeps the row at 5 points even though its cells are empty.
                    RowFormat = new TableRowFormat {Height = new TableRowHeight(5, TableRowHeightRule.Exact)}
                },
                new TableRow(_document,
                    new TableCell(_document)
                    {
                        ColumnSpan = 3
                    }
                ){
                    RowFormat = new TableRowFormat {Height = new TableRowHeight(1, TableRowHeightRule.Exact)}
                }
            )
            { TableFormat = _tfDefault.Clone() }; 
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Inside, BorderStyle.None, Color.Empty, 0);
            
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);
            table.Rows[0].Cells[1].CellFormat.Borders.SetBorders(MultipleBorderTypes.Bottom, BorderStyle.Single, Color.Black, 1);

            return table; 
        }

        /// <summary>
        /// Builds the three-row table of instrument details and the creation date. Each row fills
        /// five grid columns. The first row has a caption spanning two, an empty cell spanning two
        /// and the date caption; the second row has five single cells; the third row has four
        /// cells, with the producer value spanning two. Captions use the underlined bold style and
        /// values the plain 10-point style.
        /// </summary>
        private Table CreateHeaderInstrumentsData()
        {
            var table = new Table(
                _document,
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["InstrumentsData_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = new TableCellFormat { Padding = new Padding(0, 5, 0, 0) }, ColumnSpan = 2 },
                    new TableCell(_document,
                        new Paragraph(_document)
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { ColumnSpan = 2 },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["ReportCreatedOn_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                ),
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["Type_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = _tcfDefault.Clone() },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["Type_value"])
                            { CharacterFormat = _cfHeaderBottomData.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() }),
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["SerialNo_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = _tcfDefault.Clone() },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["SerialNo_value"])
                            { CharacterFormat = _cfHeaderBottomData.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() }),
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["ReportCreatedOn_value"])
                            { CharacterFormat = _cfHeaderBottomData.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                ),
                new TableRow(_document,
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, "          "),
                            new Run(_document, DocumentProperties["Model_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { CellFormat = _tcfDefault.Clone() },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["Model_value"])
                            { CharacterFormat = _cfHeaderBottomData.Clone() })),
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["Producer_caption"])
                            { CharacterFormat = _cfHeaderBottom.Clone() })
                        { ParagraphFormat=  _pNoSpaceAround.Clone() })
                    { CellFormat = _tcfDefault.Clone() },
                    new TableCell(_document,
                        new Paragraph(_document,
                            new Run(_document, DocumentProperties["Producer_value"])
                            { CharacterFormat = _cfHeaderBottomData.Clone() })
                        { ParagraphFormat = _pNoSpaceAround.Clone() })
                    { ColumnSpan = 2 }
                )
            )
            { TableFormat = _tfDefault.Clone() };
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Inside, BorderStyle.None, Color.Empty, 0);
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            table.TableFormat.Borders.SetBorders(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);

            return table;
        }

        /// <summary>
        /// Sets zero top, bottom and gutter margins and builds the page furniture. The first page
        /// gets the title, then the operator/site table, the spacer and the instruments table.
        /// Later pages get the title only. Every page gets a footer of a text line and a
        /// page-number line.
        /// </summary>
        private void CreateHeaderAndFooter()
        {
            _section.PageSetup = new PageSetup
            {
                PageMargins = new PageMargins
                {
                    Gutter = 0,
                    Bottom = 0,
                    Top = 0,
                },
            };

            // Sets 2-point borders on every side of the shared base format, so the paragraphs
            // cloned from it below start fully boxed.
            _pfHeader.Borders.SetBorders(MultipleBorderTypes.All, BorderStyle.Single, Color.Black, 2);

            var title = new Paragraph(_document, new Run(_document, DocumentProperties["Title_caption"]) { CharacterFormat = new CharacterFormat { Bold = true, Italic = true } }) { ParagraphFormat = _pfHeader.Clone() };
            // The title replaces that box with its own: 2-point top and sides and a 1-point bottom
            // rule.
            title.ParagraphFormat.Borders.ClearBorders();
            title.ParagraphFormat.Borders.Add(MultipleBorderTypes.Left, BorderStyle.Single, Color.Black, 2);
            title.ParagraphFormat.Borders.Add(MultipleBorderTypes.Right, BorderStyle.Single, Color.Black, 2);
            title.ParagraphFormat.Borders.Add(MultipleBorderTypes.Top, BorderStyle.Single, Color.Black, 2);
            title.ParagraphFormat.Borders.Add(MultipleBorderTypes.Bottom, BorderStyle.Single, Color.Black, 1);

            // The title is cloned with its children for each header, so the first-page header and
            // the default header each hold their own copy.
            _section.HeadersFooters.Add(new HeaderFooter(_document, HeaderFooterType.HeaderFirst,
                title.Clone(true), CreateHeaderOperatorAndSite(), CreateHeaderSpacer(), CreateHeaderInstrumentsData()));

            _section.HeadersFooters.Add(new HeaderFooter(_document, HeaderFooterType.HeaderDefault,
                title.Clone(true)));

            var footer = new Paragraph(_document, new Run(_document, DocumentProperties["Footer_value"])) { ParagraphFormat = _pfHeader.Clone() };
            // The footer text loses its bottom border, while the page-number line below it keeps
            // the full box from the shared format.
            footer.ParagraphFormat.Borders.SetBorders(MultipleBorderTypes.Bottom, BorderStyle.None, Color.Empty, 0);

            // The caption text is followed by a PAGE field, which takes the current page number
            // when the document is rendered.
            var pageNumber = new Paragraph(_document, new Run(_document, DocumentProperties["Page_caption"]), new Field(_document, FieldType.Page)) { ParagraphFormat = _pfHeader.Clone() };

            _section.HeadersFooters.Add(new HeaderFooter(_document, HeaderFooterType.FooterDefault,
                footer.Clone(true), pageNumber.Clone(true)));
        }

        #endregion


        /// <summary>
        /// Deletes the target before it is saved over. While the delete fails, for example because
        /// the file is open elsewhere, it retries every waitDelete seconds. The loop lasts until
        /// the file is gone, so it blocks for as long as the file stays locked.
        /// </summary>
        private void DeleteFile(string fileName)
        {
            while (File.Exists(fileName))
            {
                try
                {
                    Messages.Delete_begin(fileName);
                    File.Delete(fileName);
                } catch (Exception e)
                {
                    Messages.Delete_retry(fileName, e.Message, waitDelete);
                    Thread.Sleep(waitDelete * 1000);
                }
            }
        }

        /// <summary>
        /// Writes the built document. It uses _document, so it works only after the constructor has
        /// set IsDone.
        /// </summary>
        public void Save()
        {
            Messages.Save_begin(fileOut);
            if (IsPictureOutput)
            {
                var saveOptions = new ImageSaveOptions();
                // The page count from pagination sets how many image files are written.
                var pages = _document.GetPaginator().Pages.Count;

                for (int i = 0; i < pages; i++)
                {
                    int pageNumber = (i + 1);
                    // Output names are numbered from 1 with three digits: "out/report.png" with
                    // three pages gives report_001.png to report_003.png. PageNumber below takes
                    // the zero-based i.
                    var fileOutNamePage = String.Format("{0}_{1:D3}.{2}", fileOutName, pageNumber, fileOutExtension);
                    Messages.Save_current(fileOutNamePage);
                    saveOptions.PageNumber = i;
                    DeleteFile(fileOutNamePage);
                    _document.Save(fileOutNamePage, saveOptions);
                }
            }
            else
            {
                // Extensions that aren't images go to one file, and GemBox's Save(path) picks the
                // format from the extension.
                DeleteFile(fileOut);
                _document.Save(fileOut);
            }
            Messages.Done();
            // An open is tried after each save; TryOpenWithIE itself returns early for types other
            // than pdf, htm and html.
            TryOpenWithIE();
        }

        /// <summary>
        /// Starts Internet Explorer on the output's file URL without waiting for it. This happens
        /// only for the pdf, htm and html extensions, and only when iexplore.exe exists under the
        /// Program Files folder.
        /// </summary>
        private void TryOpenWithIE()
        {
            string[] openable = { "pdf", "htm", "html" };
            if (!openable.Contains(fileOutExtension))
            {
                return;
            }

            // The URL is built from the output's full path. Backslashes are turned into slashes
            // for the file URL.
            string path = ("file://" + Path.GetFullPath(fileOut)).Replace('\\', '/');

            Messages.TryOpen(path);

            Process p = new Process
            {
                StartInfo =
                {
                    FileName = Environment.ExpandEnvironmentVariables("%PROGRAMFILES%\\Internet Explorer\\iexplore.exe"),
                    Arguments = path,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                }
            };
            // A missing browser executable is reported and the method returns before Process.Start
            // is called.
            if (!File.Exists(p.StartInfo.FileName))
            {
                Messages.Error("Can not find Internet Explorer.");
                return;
            }

            p.Start();
        }
    }
}
