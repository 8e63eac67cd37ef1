/*
 * Groups two integer constants: FAILURE is 900 and OK is 901.
 */
namespace GalmeVex
{
  public struct SQLLogin
  {
    public const int FAILURE = 900;
    public const int OK = 901;
  }

}
