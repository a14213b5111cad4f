// Stand-in for the ExcelDataReader 2.x API (namespace Excel): ExcelReaderFactory.CreateBinaryReader, IsFirstRowAsColumnNames,
// AsDataSet and Dispose, handing on to ExcelDataReader 3.6.0's reader (which reads .xls and .xlsx).
using System;
using System.Data;
using System.IO;

namespace Excel
{
    public interface IExcelDataReader : IDisposable
    {
        bool IsFirstRowAsColumnNames { get; set; }
        DataSet AsDataSet();
    }

    public static class ExcelReaderFactory
    {
        public static IExcelDataReader CreateBinaryReader(Stream fileStream) => new Reader(ExcelDataReader.ExcelReaderFactory.CreateReader(fileStream));

        class Reader : IExcelDataReader
        {
            readonly ExcelDataReader.IExcelDataReader inner;
            public Reader(ExcelDataReader.IExcelDataReader inner) { this.inner = inner; }
            public bool IsFirstRowAsColumnNames { get; set; }

            // One table per sheet, named after the sheet.
            public DataSet AsDataSet()
            {
                var set = new DataSet();
                do
                {
                    var table = set.Tables.Add(inner.Name);
                    for (int i = 0; i < inner.FieldCount; i++) table.Columns.Add();
                    bool header = IsFirstRowAsColumnNames;
                    while (inner.Read())
                    {
                        var values = new object[inner.FieldCount];
                        for (int i = 0; i < values.Length; i++) values[i] = inner.GetValue(i);
                        if (header)
                        {
                            for (int i = 0; i < values.Length; i++)
                            {
                                string name = Convert.ToString(values[i]);
                                if (name.Length > 0 && !table.Columns.Contains(name)) table.Columns[i].ColumnName = name;
                            }
                            header = false;
                        }
                        else table.Rows.Add(values);
                    }
                } while (inner.NextResult());
                return set;
            }

            public void Dispose() => inner.Dispose();
        }
    }
}
