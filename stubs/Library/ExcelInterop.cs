// Stand-in for Microsoft.Office.Interop.Excel: Application/Workbooks/Workbook/Worksheet/Range reading the workbook's
// cell values through ExcelDataReader 3.6.0 (.xls and .xlsx). Value2 gives numbers and dates as double, like Excel.
// These are plain objects, not COM objects, so Marshal.ReleaseComObject refuses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string filename)
        {
            var book = new Workbook();
            using (var stream = File.OpenRead(filename))
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                        {
                            object v = reader.GetValue(i);
                            row[i] = v is DateTime d ? d.ToOADate() : v is string s && s.Length == 0 ? null : v;
                        }
                        rows.Add(row);
                    }
                    book.Sheets.Add(new _Worksheet { UsedRange = new Range(rows) });
                } while (reader.NextResult());
            }
            return book;
        }
    }

    public class Workbook
    {
        public Sheets Sheets { get; } = new Sheets();
        public void Close() { }
    }

    // Sheets are numbered from 1.
    public class Sheets : List<_Worksheet>
    {
        public new _Worksheet this[int index] => base[index - 1];
    }

    public class _Worksheet
    {
        public Range UsedRange { get; set; }
    }

    // A sheet's used cells; Cells[row, column] counts from 1; Rows/Columns give the counts.
    public class Range
    {
        readonly List<object[]> rows;
        internal Range(List<object[]> rows) { this.rows = rows; }

        public int Count { get; private set; }
        public dynamic Value2 { get; private set; }
        public Range Cells => this;
        public Range Rows => new Range(rows) { Count = rows.Count };
        public Range Columns => new Range(rows) { Count = rows.Count == 0 ? 0 : rows.Max(r => r.Length) };
        public Range this[int row, int column] =>
            new Range(rows) { Count = 1, Value2 = row <= rows.Count && column <= rows[row - 1].Length ? rows[row - 1][column - 1] : null };
    }
}
