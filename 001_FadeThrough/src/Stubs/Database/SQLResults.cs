// ==================================================================================================
// Name: SQLResults.cs
// Desc: A class containing various consts. Perhaps to be used as a C++ namespace.
// ==================================================================================================


namespace GalmeVex
{
    // =================================================================================================
    //! Struct containing constants used when reading the results of a Structured Query Language database request.
    // =================================================================================================
    public struct SQLResults
    {
        /// <summary>
        /// Result-reading codes run consecutively from 1000 to 1011. Each must stay unique and
        /// apart from the SQLLogin codes 900 and 901.
        /// </summary>
        public const int BEGIN = 1000;          // Begin reading the results.
        public const int END = 1001;            // Done reading the results.
        public const int NEWROW = 1002;         // Read a new row.
        public const int ROWCELL = 1003;        // Read the contents of a cell in the current row.
        public const int COLNAME = 1004;        // Read the name of the row being processed.
        public const int AUTOINC = 1005;        // Read the autoincrement value.
        public const int LASTCHANGE = 1006;     // Read the last changed value
        public const int ROWS = 1007;           // Read the number of rows.
        public const int COLS = 1008;           // Read the number of columns.
        public const int CODE = 1009;           // Read the current results code.
        public const int MESSAGE = 1010;        // Read the current message.
        public const int FINISHED = 1011;       // Read the finishing code.
    }
}
