// =====================================================================================================
// Name: Crypto.cs
// Desc: Hashes and the light cipher the programs use: a document's hash to tell whether it changed, MD5
//       and SHA-256 hashes, and a substitution cipher that round-trips a string.
// =====================================================================================================

using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Acquire
{
    public static class Crypto
    {
        private const int FirstPrintable = 32;
        private const int PrintableCount = 95;
        private const int SubShift = 41;

        // =================================================================================================
        //! The hash of the document's canonical form, in base 64: equal for equal documents.
        // =================================================================================================
        public static string XmlHash(XmlDocument doc)
        {
            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(doc);
            using (var stream = (Stream)transform.GetOutput(typeof(Stream)))
            {
                return Convert.ToBase64String(SHA1.HashData(stream));
            }
        }

        // =================================================================================================
        //! The MD5 hash of the UTF-8 text, as upper-case hex.
        // =================================================================================================
        public static string MD5(string value)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(value)));
        }

        // =================================================================================================
        //! The MD5 hash of the bytes (a file's), as upper-case hex.
        // =================================================================================================
        public static string MD5(byte[] data)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data));
        }

        // =================================================================================================
        //! The SHA-256 hash of the UTF-8 text.
        // =================================================================================================
        public static byte[] SHA256Bytes(string value)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(value));
        }

        public static string Base64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        // =================================================================================================
        //! Substitutes each printable ASCII character by the one SubShift places on (back, to decrypt);
        //! other characters stay as they are.
        // =================================================================================================
        public static string SubCipher(string value, bool encrypt)
        {
            int shift = encrypt ? SubShift : PrintableCount - SubShift;
            var result = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                bool printable = c >= FirstPrintable && c < FirstPrintable + PrintableCount;
                result.Append(printable ? (char)(FirstPrintable + (c - FirstPrintable + shift) % PrintableCount) : c);
            }
            return result.ToString();
        }
    }
}
