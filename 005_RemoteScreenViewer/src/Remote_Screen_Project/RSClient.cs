using System.Net.Sockets;
using System.Windows.Interop;
using System.Windows;

namespace RemoteScreen;

public enum Quality
{
    low = 10,
    medium = 50,
    high = 80,
    full = 100
}
public enum Speed
{
    slow = 1000,
    medium = 500,
    fast = 100,
    fastest = 0
}
