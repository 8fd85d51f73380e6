/*
 * Reads a tab-separated settings table and answers lookups by 1-based row and column name, turning
 * cells into int, float or bool. Load splits the text into lines and cells and maps each name in
 * the first row to its index; for a duplicate name the first index is kept. Every getter goes
 * through GetString, which gives an empty string for a row out of range, an unknown column or a
 * short row. For such a cell the numeric getters give 0 and GetBool gives false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Analyze90
{
    /// <summary>
    /// A tab-separated UTF-8 table read as a Setting resource. Rows are 1-based and row 1 names the
    /// columns; a missing row, column or cell reads as an empty string.
    /// </summary>
    public class XExtTabFile
    {
        private List<string[]> mRows = new List<string[]>();
        private Dictionary<string, int> mColumns = new Dictionary<string, int>();

        public XExtTabFile()
        {
        }

        public XExtTabFile(string path)
        {
            Load(path);
        }

        public void Load(string path)
        {
            mRows.Clear();
            mColumns.Clear();

            string text = XExtFile.ReadFileToString(path, XExtLostPath.ResourceType.Setting);
            // A null or empty text leaves both tables empty, so GetHeight is 0 and every lookup is
            // empty.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // The BOM is stripped so the first column name matches, and trailing line breaks are
            // dropped so there is no empty last row; "a\tb\r\n1\t2\r\n" gives the rows [a,b] and
            // [1,2].
            foreach (string line in text.TrimStart('\uFEFF').TrimEnd('\r', '\n').Split('\n'))
            {
                mRows.Add(line.TrimEnd('\r').Split('\t'));
            }

            for (int i = 0; i < mRows[0].Length; ++i)
            {
                if (!mColumns.ContainsKey(mRows[0][i]))
                {
                    mColumns.Add(mRows[0][i], i);
                }
            }
        }

        /// <summary>
        /// The number of rows, row 1 included.
        /// </summary>
        public int GetHeight()
        {
            return mRows.Count;
        }

        public string GetString(int row, string column)
        {
            int index;
            if (row < 1 || row > mRows.Count || !mColumns.TryGetValue(column, out index) || index >= mRows[row - 1].Length)
            {
                return string.Empty;
            }

            return mRows[row - 1][index];
        }

        public int GetInteger(int row, string column)
        {
            int value;
            int.TryParse(GetString(row, column), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }

        public float GetFloat(int row, string column)
        {
            float value;
            float.TryParse(GetString(row, column), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }

        public bool GetBool(int row, string column)
        {
            string value = GetString(row, column);
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
