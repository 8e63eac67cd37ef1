/*
 * Groups twelve consecutive integer constants, 1000 through 1011, named for parts of a result
 * exchange such as rows, cells, column names, codes and completion.
 */
namespace GalmeVex
{
  public struct SQLResults
  {
    public const int BEGIN = 1000;
    public const int END = 1001;
    public const int NEWROW = 1002;
    public const int ROWCELL = 1003;
    public const int COLNAME = 1004;
    public const int AUTOINC = 1005;
    public const int LASTCHANGE = 1006;
    public const int ROWS = 1007;
    public const int COLS = 1008;
    public const int CODE = 1009;
    public const int MESSAGE = 1010;
    public const int FINISHED = 1011;
  }
}
