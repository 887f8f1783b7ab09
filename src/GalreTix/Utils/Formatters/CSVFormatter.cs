/*
 * Parses comma-separated text into lower-cased headers and a jagged array of data rows, then
 * serves single rows, single columns or a rectangular grid of chosen fields from them. The
 * constructor is private, so instances come only from ParseCSV, which fills the two collections
 * that every accessor reads. GetFields resolves each name through GetColumn(string), which finds
 * the header index, and then GetColumn(int), which gathers that index from every row. Dispose
 * empties both collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalreTix.Utils.Formatters
{
    public class CSVFormatter : IFieldFormatter
    {
        internal List<string> headerCollection;
        internal string[][] keyValueCollection;

        /// <summary>
        /// An unknown name, or a limit larger than the row count, leaves that whole result column
        /// null; limit 5 over 3 data rows leaves every cell null rather than filling three rows.
        /// </summary>
        string[,] IFieldFormatter.GetFields(int limit, params string[] fields)
        {
            if(fields == null || fields.Length == 0)
            {
                fields = this.headerCollection.ToArray();
            }

            if(limit <= 0) limit = this.keyValueCollection.Length;

            var result = new string[limit, fields.Length];

            for (int i = 0; i < fields.Length; i++)
            {
                string field = fields[i];
                var column = this.GetColumn(field);

                if(column != null && limit <= column.Count)
                {
                    for (int j = 0; j < limit; j++)
                    {
                        result[j, i] = column[j];
                    }
                }
            }

            return result;
        }

        string[] IFieldFormatter.GetHeaders()
        {
            return this.headerCollection.ToArray();
        }

        private CSVFormatter()
        {
            this.headerCollection = new List<string>();
            this.keyValueCollection = new string[0][];
        }

        /// <summary>
        /// Returns null when rowIndex is at or past the row count; each stored row holds one value
        /// per header because ParseCSV drops rows of any other length.
        /// </summary>
        public IList<string> GetRow(int rowIndex)
        {
            List<string> rowSet = null;

            int rCount = this.keyValueCollection.Length;
            int cCount = this.headerCollection.Count;

            if (rowIndex < rCount)
            {
                rowSet = new List<string>();
                for (int j = 0; j < cCount; j++)
                {
                    rowSet.Add(this.keyValueCollection[rowIndex][j]);
                }
            }

            return rowSet;
        }

        /// <summary>
        /// Headers are stored lower-cased, so lower-casing the name here makes lookup
        /// case-insensitive; a name that is not found gives -1.
        /// </summary>
        public int GetColumnIndex(string columnName)
        {
            if (this.headerCollection == null)
            {
                return -1;
            }

            var index = this.headerCollection.IndexOf(columnName.ToLower());

            return index;
        }

        public IList<string> GetColumn(string columnName)
        {
            int colIndex = this.GetColumnIndex(columnName);

            return GetColumn(colIndex);
        }

        public IList<string> GetColumn(int colIndex)
        {
            List<string> colSet = null;

            int rCount = this.keyValueCollection.GetLength(0);
            int cCount = this.headerCollection.Count;

            if (colIndex >= 0 && colIndex < cCount)
            {
                colSet = new List<string>();
                for (int j = 0; j < rCount; j++)
                {
                    colSet.Add(this.keyValueCollection[j][colIndex]);
                }
            }

            return colSet;
        }

        public static CSVFormatter ParseCSV(string csvTable)
        {
            var format = new CSVFormatter();
            if (string.IsNullOrEmpty(csvTable))
            {
                return format;
            }

            // Splitting on both \r and \n and dropping empty entries handles CRLF and LF line
            // endings and skips blank lines.
            string[] rows = csvTable.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Input with only a header line, or no lines at all, returns an empty formatter with
            // no headers.
            if (rows.Length <= 1)
            {
                return format;
            }

            // The header line is split on every comma, with no quote handling, and lower-cased for
            // GetColumnIndex.
            string[] headers = rows[0].ToLower().Split(new char[] { ',' });

            if (headers.Length < 1)
            {
                return format;
            }

            format.headerCollection.AddRange(headers);

            //-1 for header
            format.keyValueCollection = new string[rows.Length - 1][];

            // The regex below splits each line only at commas followed by an even number of quotes
            // up to the line end, which are the commas outside quoted values; the quotes stay in
            // the values, so a,"b,c",d gives a, "b,c" and d.
            for (int i = 1; i < rows.Length; i++)
            {
                /*
                *regex will help correct the cases where csv values have been wrapped inside 
                *quotes due to presence of com in individual column values
                *source: http://stackoverflow.com/a/3147157
                */
                var colValues = Regex.Split(rows[i], ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                // A line whose value count differs from the header count leaves its slot null;
                // with three headers, lines of 3, 2 and 3 values keep two rows.
                if (colValues.Length == headers.Length)
                {
                    format.keyValueCollection[i - 1] = colValues;
                }
            }
            // Removing the null slots closes the gaps, so row indexes count only the kept lines.
            format.keyValueCollection = format.keyValueCollection.Where(row => row != null).ToArray();

            return format;
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Discard managed objects.
                    this.headerCollection.Clear();
                    keyValueCollection = new string[0][];
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
