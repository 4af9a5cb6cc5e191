// Stand-in for the GemBox.Document library (its Tables namespace), written from PelvaLix's
// own calls: see Model.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GemBox.Document.Tables
{
    public sealed class Table : Block
    {
        public Table(DocumentModel document, params TableRow[] rows)
        {
            Rows.AddRange(rows);
        }

        public List<TableRow> Rows { get; } = new List<TableRow>();
        public TableFormat TableFormat { get; set; } = new TableFormat();

        /// <summary>
        /// The number of grid columns: the most that one row spans.
        /// </summary>
        internal int ColumnCount => Rows.Max(row => row.Cells.Sum(cell => cell.ColumnSpan));

        /// <summary>
        /// The widths of the grid columns in points, for a text width in points: the table's
        /// preferred width is shared by the columns, each taking the preferred width in points of
        /// a cell that stands in it alone, and the others the rest in equal parts.
        /// </summary>
        internal double[] ColumnWidths(double textWidth)
        {
            var width = TableFormat.PreferredWidth;
            double tableWidth = width?.Unit == TableWidthUnit.Point ? width.Value : textWidth * (width?.Value ?? 100) / 100;
            var widths = new double?[ColumnCount];
            foreach (var row in Rows)
            {
                int column = 0;
                foreach (var cell in row.Cells)
                {
                    var preferred = cell.CellFormat.PreferredWidth;
                    if (cell.ColumnSpan == 1 && preferred?.Unit == TableWidthUnit.Point && widths[column] == null)
                    {
                        widths[column] = preferred.Value;
                    }
                    column += cell.ColumnSpan;
                }
            }
            int free = widths.Count(w => w == null);
            double rest = Math.Max(0, tableWidth - widths.Sum(w => w ?? 0)) / Math.Max(1, free);
            return widths.Select(w => w ?? rest).ToArray();
        }

        /// <summary>
        /// A cell's background: its own, else the table's.
        /// </summary>
        internal Color CellBackground(TableCell cell) => cell.CellFormat.BackgroundColor.IsEmpty ? TableFormat.BackgroundColor : cell.CellFormat.BackgroundColor;

        /// <summary>
        /// The border drawn on one side of the cell that starts at grid column `column` of row
        /// `row`: the cell's own, else the table's outer side at the table's edge and its inside
        /// lines elsewhere. Null where none is drawn.
        /// </summary>
        internal Border CellBorder(int row, int column, TableCell cell, MultipleBorderTypes side)
        {
            bool edge = side == MultipleBorderTypes.Left ? column == 0
                : side == MultipleBorderTypes.Right ? column + cell.ColumnSpan == ColumnCount
                : side == MultipleBorderTypes.Top ? row == 0
                : row == Rows.Count - 1;
            var border = cell.CellFormat.Borders[side] ?? TableFormat.Borders[edge ? side : MultipleBorderTypes.Inside];
            return border != null && border.Visible ? border : null;
        }
    }

    public sealed class TableRow
    {
        public TableRow(DocumentModel document, params TableCell[] cells)
        {
            Cells.AddRange(cells);
        }

        public List<TableCell> Cells { get; } = new List<TableCell>();
        public TableRowFormat RowFormat { get; set; } = new TableRowFormat();
    }

    public sealed class TableCell
    {
        public TableCell(DocumentModel document, params Block[] blocks)
        {
            Blocks.AddRange(blocks);
        }

        public List<Block> Blocks { get; } = new List<Block>();
        public TableCellFormat CellFormat { get; set; } = new TableCellFormat();
        public int ColumnSpan { get; set; } = 1;
    }

    public sealed class TableFormat
    {
        public TableWidth PreferredWidth { get; set; }
        public Color BackgroundColor { get; set; }
        public Borders Borders { get; private set; } = new Borders();

        public TableFormat Clone()
        {
            var clone = (TableFormat)MemberwiseClone();
            clone.Borders = Borders.Clone();
            return clone;
        }
    }

    public sealed class TableCellFormat
    {
        public TableWidth PreferredWidth { get; set; }
        public Color BackgroundColor { get; set; }
        public Padding Padding { get; set; } = new Padding(5.4, 0, 5.4, 0);
        public Borders Borders { get; private set; } = new Borders();

        public TableCellFormat Clone()
        {
            var clone = (TableCellFormat)MemberwiseClone();
            clone.Borders = Borders.Clone();
            return clone;
        }
    }

    public sealed class TableRowFormat
    {
        public TableRowHeight Height { get; set; }
    }

    public enum TableRowHeightRule { Exact }

    public sealed class TableRowHeight
    {
        public TableRowHeight(double value, TableRowHeightRule rule)
        {
            Value = value;
            HeightRule = rule;
        }

        public double Value { get; }
        public TableRowHeightRule HeightRule { get; }
    }

    public enum TableWidthUnit { Point, Percentage }

    public sealed class TableWidth
    {
        public TableWidth(double value, TableWidthUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }
        public TableWidthUnit Unit { get; }
    }
}
