/*
 * Declares callbacks for group state changes and per-player connection updates, and the connection
 * state enum.
 */
using Microsoft.VisualBasic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices.JavaScript;
using System.Runtime.Versioning;

namespace BraraRia.Classes
{
    public delegate void StateChangedCallback(string groupName, bool active, bool hasClientErrors, bool isConnecting, bool busy);

    public delegate void ConnectionCallback(string playerID, string playerName, ConnectionState conenctionState);

    /// <summary>
    /// csNone is the first member, so an unset ConnectionState defaults to it.
    /// </summary>
    public enum ConnectionState { csNone, csConnecting, csConnected, csError}; 

}
