/*
 * Integer message codes grouped by purpose. Login outcome codes begin at 900 and SQL result codes
 * at 1000, each later code one above the one before.
 */
namespace GalmeVex
{
    public struct SQLLogin
    {
        public const int FAILURE = 900;
        public const int OK = (FAILURE + 1);
    };

    public struct SQLResults
    {
        public const int BEGIN = 1000;
        public const int END = (BEGIN + 1);
        public const int NEWROW = (BEGIN + 2);
        public const int ROWCELL = (BEGIN + 3);
        public const int COLNAME = (BEGIN + 4);
        public const int AUTOINC = (BEGIN + 5);
        public const int LASTCHANGE = (BEGIN + 6);
        public const int ROWS = (BEGIN + 7);
        public const int COLS = (BEGIN + 8);
        public const int CODE = (BEGIN + 9);
        public const int MESSAGE = (BEGIN + 10);
        /// <summary>
        /// FINISHED is 1011, the highest code here.
        /// </summary>
        public const int FINISHED = (BEGIN + 11);
    };
}
