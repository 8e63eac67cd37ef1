/*
 * Declares a parameterless progress callback and a struct pairing a test card name with its size.
 */
using BraraRia;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;

namespace BraraRia.Classes
{
    public delegate void TestCardProgressCallback();

    public struct TestCardInfo
    {
        public string name;
        public Size size;
    }

}
