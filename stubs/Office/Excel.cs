// Stand-in for Microsoft Excel's object model (Microsoft.Office.Interop.Excel): plain in-memory
// classes with only the members the project's files call, so cells can be written and read back.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlListObjectSourceType { xlSrcExternal = 0, xlSrcRange = 1, xlSrcXml = 2, xlSrcQuery = 3, xlSrcModel = 4 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlFileFormat { xlOpenXMLWorkbook = 51, xlOpenXMLWorkbookMacroEnabled = 52 }
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public class Application
    {
        public Workbook ActiveWorkbook;
    }

    public class Workbook
    {
        public Worksheet ActiveSheet = new Worksheet();
    }

    public class Window
    {
    }

    internal class Cell
    {
        public object Value;
        public object NumberFormat = "General";
    }

    /// <summary>A sheet: its cells by (row, column), both from 1.</summary>
    public class Worksheet
    {
        public const int RowsCount = 1048576;
        public const int ColumnsCount = 16384;
        internal readonly Dictionary<Tuple<int, int>, Cell> Cells = new Dictionary<Tuple<int, int>, Cell>();
        internal readonly Microsoft.Office.Tools.Excel.ListObjectCollection ListObjects = new Microsoft.Office.Tools.Excel.ListObjectCollection();
        internal readonly Microsoft.Office.Tools.Excel.CustomProperties CustomProperties = new Microsoft.Office.Tools.Excel.CustomProperties();

        internal Cell CellAt(int row, int column, bool create)
        {
            Cell cell;
            var key = Tuple.Create(row, column);
            if (!Cells.TryGetValue(key, out cell) && create)
            {
                cell = new Cell();
                Cells[key] = cell;
            }
            return cell;
        }

        /// <summary>"A1", "AB12", "A1:C3" or rows "2:1048576".</summary>
        public Range Range(object cell1, object cell2)
        {
            Range first = Parse(cell1.ToString());
            if (cell2 == null || cell2 == Type.Missing)
                return first;
            Range last = Parse(cell2.ToString());
            return new Range(this, Math.Min(first.Row, last.Row), Math.Min(first.Column, last.Column),
                Math.Max(first.LastRow, last.LastRow), Math.Max(first.LastColumn, last.LastColumn));
        }

        private Range Parse(string address)
        {
            Match rows = Regex.Match(address, @"^\$?(\d+):\$?(\d+)$");
            if (rows.Success)
                return new Range(this, int.Parse(rows.Groups[1].Value), 1, int.Parse(rows.Groups[2].Value), ColumnsCount);
            string[] parts = address.Split(':');
            if (parts.Length == 2)
                return Range(parts[0], parts[1]);
            // Whole-column addresses such as "A:C" fail here with ArgumentException, though Excel
            // accepts them.
            Match cell = Regex.Match(address.ToUpper(), @"^\$?([A-Z]+)\$?(\d+)$");
            if (!cell.Success)
                throw new ArgumentException("Indirizzo non valido: " + address);
            int column = 0;
            foreach (char c in cell.Groups[1].Value)
                column = column * 26 + (c - 'A' + 1);
            int row = int.Parse(cell.Groups[2].Value);
            return new Range(this, row, column, row, column);
        }
    }

    /// <summary>A rectangle of cells of one sheet.</summary>
    public class Range
    {
        private readonly Worksheet sheet;
        public readonly int Row, Column, LastRow, LastColumn;

        public Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            this.sheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        /// <summary>Rows in the range (the project reads Count of Rows only).</summary>
        public int Count
        {
            // Only rows are counted, whereas for a range spanning several columns Excel's Count
            // gives the number of cells.
            get { return LastRow - Row + 1; }
        }

        public Range this[object cell1, object cell2]
        {
            get { return sheet.Range(cell1, cell2); }
        }

        public Range get_Resize(object RowSize, object ColumnSize)
        {
            return new Range(sheet, Row, Column, Row + Convert.ToInt32(RowSize) - 1, Column + Convert.ToInt32(ColumnSize) - 1);
        }

        /// <summary>
        /// RangeValueDataType is ignored, and the value, even an array, goes whole into every cell.
        /// Excel spreads an array across the cells, which in this stub only the Value2 setter does.
        /// </summary>
        public void set_Value(object RangeValueDataType, object value)
        {
            for (int r = Row; r <= LastRow; r++)
                for (int c = Column; c <= LastColumn; c++)
                    sheet.CellAt(r, c, true).Value = value;
        }

        public object Value2
        {
            get
            {
                if (Row == LastRow && Column == LastColumn)
                {
                    Cell cell = sheet.CellAt(Row, Column, false);
                    return cell == null ? null : cell.Value;
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        Cell cell = sheet.CellAt(r, c, false);
                        values[r - Row + 1, c - Column + 1] = cell == null ? null : cell.Value;
                    }
                return values;
            }
            set
            {
                var values = value as object[,];
                if (values == null)
                {
                    set_Value(null, value);
                    return;
                }
                // Cells of the range beyond the array's size keep their old values, whereas Excel
                // writes #N/A into them.
                for (int r = 0; r <= LastRow - Row && r < values.GetLength(0); r++)
                    for (int c = 0; c <= LastColumn - Column && c < values.GetLength(1); c++)
                        sheet.CellAt(Row + r, Column + c, true).Value = values[values.GetLowerBound(0) + r, values.GetLowerBound(1) + c];
            }
        }

        public object NumberFormat
        {
            get
            {
                Cell cell = sheet.CellAt(Row, Column, false);
                return cell == null ? "General" : cell.NumberFormat;
            }
            set
            {
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                        sheet.CellAt(r, c, true).NumberFormat = value;
            }
        }

        /// <summary>
        /// Shift is ignored: cells below the range in its columns always move up by its height,
        /// whereas Excel moves cells left for xlShiftToLeft.
        /// </summary>
        public object Delete(object Shift)
        {
            int height = LastRow - Row + 1;
            var moved = new List<KeyValuePair<Tuple<int, int>, Cell>>();
            foreach (var cell in new List<KeyValuePair<Tuple<int, int>, Cell>>(sheet.Cells))
            {
                int r = cell.Key.Item1, c = cell.Key.Item2;
                if (c < Column || c > LastColumn || r < Row)
                    continue;
                sheet.Cells.Remove(cell.Key);
                if (r > LastRow)
                    moved.Add(new KeyValuePair<Tuple<int, int>, Cell>(Tuple.Create(r - height, c), cell.Value));
            }
            foreach (var cell in moved)
                sheet.Cells[cell.Key] = cell.Value;
            return true;
        }
    }

    public class ListObject
    {
        public string Name;
        public Range Range;
    }

    public class WorkbookConnection
    {
        public string Name;
        public string Description;
        public string ConnectionString;
        public string CommandText;
    }
}
