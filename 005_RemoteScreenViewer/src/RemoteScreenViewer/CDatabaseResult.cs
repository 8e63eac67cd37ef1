using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeVex
{
    /// <summary>
    /// Database result class
    /// </summary>
    public class CDatabaseResult
    {
        private string _query;
        private int _currentRow;
        private uint _lastAutoIncValue;
        private uint _rows;
        private uint _cols;

        private bool _queryError;
        private uint _errorCode;
        private string _lastErrorMessage= "";

        /// <summary>
        /// List of field names
        /// </summary>
        private List<string> _fieldNames;

        /// <summary>
        /// List of row data (row=List of strings)
        /// </summary>
        private List<List<string>> _rowData;

        /// <summary>
        /// Construct a database result by running a query on a given server connection
        /// </summary>
        /// <param name="query">Query string</param>
        /// <param name="db">Server connection</param>
        public CDatabaseResult(ref string query, CDatabaseConnection db)
        {
            _query = query;
            _currentRow = 0;
            _lastAutoIncValue = 0;
            _rows = 0;
            _cols = 0;
            // Starts as an error and is cleared only when status 1009 arrives with code 0. A reply
            // without 1009, or one cut off early, stays an error.
            _queryError = true;
            _fieldNames = new List<string>();
            _rowData = new List<List<string>>();

            byte[]? bytes = null;
            string line = "";
            // Statuses are consumed until 1011 ends the reply or 0 reports a lost connection.
            // Unknown statuses are skipped, and any early return leaves the rows read so far.
            while (true)
            {
                switch (db.getSocStatus())
                {
                    case 0:
                        // Connection lost or read failed
                        return;
                    case 1000:
                        // Status 1000 discards any field names and rows already collected.
                        _fieldNames.Clear();
                        _rowData.Clear();
                        continue;
                    case 1001:
                        continue;
                    case 1002:
                        // Status 1002 opens a new row. The values from later 1003 statuses are
                        // appended to the newest row.
                        _rowData.Add(new List<string>());
                        continue;
                    case 1003:
                        if (_rowData.Count() > 0)
                        {
                            string line3 = "";
                            if (!db.readLn(ref line3))
                            {
                                return;
                            }
                            _rowData[_rowData.Count() - 1].Add(line3);
                        }
                        continue;
                    case 1004:
                        line = "";
                        if (!db.readLn(ref line))
                        {
                            return;
                        }
                        _fieldNames.Add(line);
                        continue;
                    case 1005:
                        if (!db.readData(ref bytes, 4))
                            return;
                        _lastAutoIncValue = BitConverter.ToUInt32(bytes, 0);
                        continue;
                    case 1006:
                    // 1006 and 1007 both set _rows, but GetRowCount counts the rows actually
                    // received instead.
                    case 1007:
                        bytes = null;
                        if (!db.readData(ref bytes, 4))
                        {
                            return;
                        }
                        _rows = BitConverter.ToUInt32(bytes, 0);
                        continue;
                    case 1008:
                        bytes = null;
                        if (!db.readData(ref bytes, 4))
                        {
                            return;
                        }
                        _cols = BitConverter.ToUInt32(bytes, 0);
                        continue;
                    case 1009:
                        bytes = null;
                        if (!db.readData(ref bytes, 4))
                        {
                            return;
                        }
                        _errorCode = BitConverter.ToUInt32(bytes, 0);
                        _queryError = (_errorCode != 0);
                        continue;
                    case 1010:
                        line = "";
                        if (!db.readLn(ref line))
                        {
                            return;
                        }
                        _lastErrorMessage = line;
                        continue;
                    case 1011:
                        return;
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Get result count
        /// </summary>
        /// <returns></returns>
        public int GetRowCount()
        {
            return _rowData.Count;
        }

        /// <summary>
        /// Find column index using column name
        /// </summary>
        /// <param name="name">Column name</param>
        /// <returns>Column index (or -1 if not found)</returns>
        private int indexOfColumn(string name)
        {
            return _fieldNames.IndexOf(name);
        }

        /// <summary>
        /// Get current row value by column name
        /// </summary>
        /// <param name="name">Column name</param>
        /// <returns>Value</returns>
        public string resultByName(string name)
        {
            // Returns "" when the cursor is past the last row or the column name is unknown, so a
            // missing value and an empty value look the same.
            if (_currentRow >= 0 && _currentRow < this._rowData.Count())
            {
                int index = indexOfColumn(name);
                if (index < 0)
                {
                    return "";
                }
                return _rowData[_currentRow][index];
            }
            return "";
        }

        /// <summary>
        /// Select next row
        /// </summary>
        /// <returns>true if success</returns>
        public bool next()
        {
            // The cursor moves even when this returns false, so later resultByName calls return
            // "".
            _currentRow++;
            return (_currentRow < _rowData.Count());
        }

        /// <summary>
        /// true if is error
        /// </summary>
        /// <returns></returns>
        public bool error()
        {
            return _queryError;
        }

        /// <summary>
        /// Last error message
        /// </summary>
        /// <returns>Last error message</returns>
        public string lastErrorMessage()
        {
            return _lastErrorMessage;
        }
    }
}
