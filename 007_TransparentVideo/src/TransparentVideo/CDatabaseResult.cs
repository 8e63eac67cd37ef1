/*
 * Reads one query reply from a CDatabaseConnection before the constructor returns, then serves it
 * through a row cursor. The loop reads 16-bit status codes, and each code says what payload, if
 * any, follows. Field names are collected in order. Each 1002 starts a new row, and each 1003
 * value is added to the newest row. Reading stops at 1011, at status 0 or when a payload read
 * fails. Callers then read columns with resultByName and move forward with next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;

/// <summary>
/// 
/// 
///  class to parse a returned result from a database query
/// 
/// 
/// </summary>
namespace GalmeVex
{
    public class CDatabaseResult
    {
        public CDatabaseResult(ref string query, CDatabaseConnection db)
        {
            _query = query;
            _currentRow = 0;
            _lastAutoIncValue = 0;
            _rows = 0;
            _cols = 0;
            // Starts as an error. Only a 1009 code carrying 0 clears it, so a reply without 1009
            // counts as failed.
            _queryError = true;
            _fieldNames = new List<string>();
            _rowData = new List<List<string>>();

            byte[] bytes = null;
            bool breakloop = false;

            // The switch has no default, so codes it does not list are skipped and the next status
            // is read.
            while (!breakloop)
            {
                switch (db.getSocStatus())
                {
                    case 0:       // connection lost
                        breakloop = true;
                        break;
                    case 1000:    // start collecting fieldname data (and clear data)
                        _fieldNames.Clear();
                        _rowData.Clear();
                        break;
                    case 1001:
                        break;
                    case 1002:    // start collecting row data
                        _rowData.Add(new List<string>());
                        break;
                    case 1003:    // field data
                        if (_rowData.Count() > 0)
                        {
                            string fieldData = "";
                            if (db.readLn(ref fieldData) == false)
                            {
                                breakloop = true;
                                // This break leaves only the switch; breakloop is what ends the
                                // while loop.
                                break;
                            }

                            _rowData[_rowData.Count() - 1].Add(fieldData);
                        }
                        break;
                    case 1004:    // fieldname string
                        {
                            string fieldName = "";
                            if (db.readLn(ref fieldName) == false)
                            {
                                breakloop = true;
                                break;
                            }
                            _fieldNames.Add(fieldName);
                        }
                        break;
                    case 1005:    // last auto_increment value
                        if (db.readData(ref bytes, sizeof(UInt32)) == false)
                        {
                            breakloop = true;
                            break;
                        }
                        _lastAutoIncValue = BitConverter.ToUInt32(bytes, 0);
                        break;
                    case 1006:    // rows
                        if (db.readData(ref bytes, sizeof(UInt32)) == false)
                        {
                            breakloop = true;
                            break;
                        }
                        _rows = BitConverter.ToUInt32(bytes, 0);
                        break;
                    // 1007 also writes _rows, so whichever of 1006 and 1007 arrives last sets it.
                    case 1007:
                        if (db.readData(ref bytes, sizeof(UInt32)) == false)
                        {
                            breakloop = true;
                            break;
                        }
                        _rows = BitConverter.ToUInt32(bytes, 0);
                        break;
                    case 1008:    // cols
                        if (db.readData(ref bytes, sizeof(UInt32)) == false)
                        {
                            breakloop = true;
                            break;
                        }
                        _cols = BitConverter.ToUInt32(bytes, 0);
                        break;
                    case 1009:    // error code
                        if (db.readData(ref bytes, sizeof(UInt32)) == false)
                        {
                            breakloop = true;
                            break;
                        }
                        _errorCode = BitConverter.ToUInt32(bytes, 0);
                        _queryError = (_errorCode != 0);
                        break;
                    case 1010:    // error string
                        if (db.readLn(ref _lastErrorMessage) == false)
                        {
                            breakloop = true;
                            break;
                        }

                        break;
                    case 1011:    // end
                        breakloop = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Counts rows actually collected, not the _rows value the server sent.
        /// </summary>
        public int GetRowCount()
        {
            return _rowData.Count();
        }

        int indexOfColumn(string name)
        {
            return _fieldNames.IndexOf(name);
        }

        /// <summary>
        /// Looks up the column by the first exactly matching field name. Returns "" when the cursor
        /// is outside the rows or the name is unknown.
        /// </summary>
        public string resultByName(string name)
        {
            if (_currentRow >= 0 && _currentRow < _rowData.Count())
            {
                int i = indexOfColumn(name);
                if (i < 0)
                {
                    return "";
                }

                return _rowData[_currentRow][i];
            }

            return "";
        }

        /// <summary>
        /// Moves to the next row and reports whether it exists. With 3 rows and the cursor at 0,
        /// calls return true, true, then false.
        /// </summary>
        public bool next()
        {
            _currentRow++;
            return (_currentRow < _rowData.Count());
        }

        public bool error()
        {
            return _queryError;
        }

        /// <summary>
        /// Null until a 1010 code supplies a message.
        /// </summary>
        public string lastErrorMessage()
        {
            return _lastErrorMessage;
        }

        string _query;
        int _currentRow;
        UInt32 _lastAutoIncValue;
        UInt32 _rows;
        UInt32 _cols;
        bool _queryError;
        UInt32 _errorCode;
        string _lastErrorMessage;

        List<string> _fieldNames;
        List<List<string>> _rowData;
    }
}
