// =====================================================================================================
// Name: SQLLogin.cs
// Desc: A class containing various consts. Perhaps to be used as a C++ namespace.
// =====================================================================================================


namespace GalmeVex
{
    // =================================================================================================
    //! Struct containing constants used when logging in to a Structured Query Language database.
    // =================================================================================================
    public struct SQLLogin
    {
        /// <summary>
        /// Login outcome codes 900 and 901. They must not collide with the SQLResults codes, which
        /// start at 1000.
        /// </summary>
        public const int FAILURE = 900;     // Mesage telling us it couldn't be done.
        public const int OK = 901;          // Message telling us the login went ok.
    }
}
