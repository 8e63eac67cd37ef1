// =====================================================================================================
// Name: Blowfish.cs
// Desc: Blowfish, as the licence's features file uses it: the key is the text's bytes, the data whole
//       8-byte blocks (ECB, no padding). Hands on to BouncyCastle's engine.
// =====================================================================================================

using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Acquire
{
    public static class Blowfish
    {
        // =================================================================================================
        //! Enciphers (encrypt true) or deciphers the data with the key. Throws when the data is not whole
        //! blocks.
        // =================================================================================================
        public static byte[] Cipher(string key, byte[] data, bool encrypt)
        {
            var cipher = new BufferedBlockCipher(new BlowfishEngine());
            cipher.Init(encrypt, new KeyParameter(Encoding.ASCII.GetBytes(key)));
            return cipher.DoFinal(data);
        }
    }
}
