using BraraRia;
using System.Security.Cryptography;
using System.Windows;
using BraraRia.Configuration;
using BraraRia.Dialogues;
using System.Data.Common;
using System.Configuration.Provider;

namespace GalmeVex
{
    /// <summary>
    /// DATABASE SQL COMMAND RESULTS
    /// </summary>
    public struct SQLResults
    {
        /// <summary>
        /// Result codes run from 1000 to 1011 in one unbroken block.
        /// </summary>
        public const int BEGIN = 1000;                   // BEGIN SEQUENCE
        public const int END = 1001;                     // END SEQUENCE
        public const int NEWROW = 1002;                  // NEW ROW CODE ELEMENT
        public const int ROWCELL = 1003;                 // A ROW ELEMENT
        public const int COLNAME = 1004;                 // COLUMN NAME
        public const int AUTOINC = 1005;                 // AUTO-INCREMENTED VALUE
        public const int LASTCHANGE = 1006;              // LAST CHANGE
        public const int ROWS = 1007;                    // ROW COUNT
        public const int COLS = 1008;                    // COLUMN COUNT
        public const int CODE = 1009;                    // CODE
        public const int MESSAGE = 1010;                 // MESSAGE
        public const int FINISHED = 1011;                // FINISHED SEQUENCE
    }

    /// <summary>
    /// Login codes sit at 900 and 901, below the 1000-1011 result codes, so the two sets cannot
    /// collide.
    /// </summary>
    public struct SQLLogin
    {
        public const int FAILURE = 900;
        public const int OK = 901;
    }

}
