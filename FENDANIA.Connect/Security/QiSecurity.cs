using System;
using System.Security.Cryptography;

namespace FENDANIA.Connect.Security
{
    /// <summary>
    /// Encrypts ICCM requests with Rijndael under the IV and key that SecTools holds.
    /// </summary>
    public class QiSecurity : IDisposable
    {
        private readonly RijndaelManaged _rijndael = new RijndaelManaged();

        public string Encrypt(string text)
        {
            _rijndael.IV = Convert.FromBase64String(SecTools.RijndaelIv);
            _rijndael.Key = Convert.FromBase64String(SecTools._rRijnKey);
            return Convert.ToBase64String(_rijndael.EncryptData(text));
        }

        public void Dispose()
        {
            _rijndael.Dispose();
        }
    }
}
