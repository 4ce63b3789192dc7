/*
 * Encrypts and decrypts byte data with a caller-supplied symmetric algorithm, using its current
 * Key and IV, and also holds internal static key material. Data enters through a callback that
 * writes into a BinaryWriter. For encryption the writer feeds a write-mode CryptoStream backed by
 * a MemoryStream. For decryption it fills a MemoryStream that is rewound and read back through a
 * read-mode CryptoStream. Both methods create and release their streams and transform themselves.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security;

namespace FENDANIA.Connect.Security
{
    public class SecTools
    {
        /// <summary>
        /// The callback must write all its data before returning, and it must not keep the writer,
        /// because the writer is closed when the helper finishes.
        /// </summary>
        public delegate void EncryptDataCallback(BinaryWriter bw);

        #region Public methods
        public static byte[] EncryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback callback)
        {
            // Check arguments.
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            MemoryStream msEncrypt = null;
            CryptoStream csEncrypt = null;
            BinaryWriter sByEncrypt = null;
            ICryptoTransform encryptor = null;

            try
            {
                // Create encrytor
                encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                msEncrypt = new MemoryStream();
                csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                sByEncrypt = new BinaryWriter(csEncrypt);
                callback(sByEncrypt);

                // write all remaining data
                csEncrypt.FlushFinalBlock();

                // FlushFinalBlock must run before ToArray, because the last partial block and its
                // padding are only written then; with a 16-byte block and PKCS7 padding, 20 bytes
                // written yield 32 bytes.
                return msEncrypt.ToArray();
            }
            finally
            {
                if (encryptor != null)
                    encryptor.Dispose();

                if (sByEncrypt != null)
                    sByEncrypt.Close();

                if (csEncrypt != null)
                    csEncrypt.Dispose();

                if (msEncrypt != null)
                    msEncrypt.Dispose();
            }
        }

        public static byte[] DecryptData(SymmetricAlgorithm aesAlg, EncryptDataCallback encryptedDataWriteCallback)
        {
            // Check arguments.
            if (aesAlg == null)
                throw new ArgumentNullException("aesAlg");

            ICryptoTransform decrytor = null;
            MemoryStream msDecrypt = null;
            BinaryWriter sbDecrypt = null;
            CryptoStream csDecrypt = null;

            try
            {
                // Create a decrytor to perform the stream transform.
                decrytor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                msDecrypt = new MemoryStream();

                sbDecrypt = new BinaryWriter(msDecrypt);
                
                encryptedDataWriteCallback(sbDecrypt);
                sbDecrypt.Flush();

                // The callback left the position at the end of the ciphertext, so without
                // rewinding, the read would decrypt nothing.
                msDecrypt.Position = 0;
                csDecrypt = new CryptoStream(msDecrypt, decrytor, CryptoStreamMode.Read);

                //Read the data out of the cypher stream.
                return csDecrypt.ReadAllBytes();
            }
            finally
            {
                if (decrytor != null)
                    decrytor.Dispose();

                if (sbDecrypt != null)
                    sbDecrypt.Close();
                
                if (csDecrypt != null)
                    csDecrypt.Close();

                if (msDecrypt != null)
                    msDecrypt.Close();
            }
        }
        #endregion

        #region Fields
        // Placeholder for the 128-byte RSA public key modulus.
        internal static byte[] _mod = new byte[128];

        /// <summary>
        /// These fields are not readonly, so any code in the assembly can replace them.
        /// </summary>
        internal static byte[] _exp = new byte[] 
        {
            1,0,1
        };

        /// <summary>
        /// These two values are strings, while a SymmetricAlgorithm's Key and IV take byte arrays,
        /// so they cannot be assigned there directly.
        /// </summary>
        internal static string RijndaelIv = "BASE64_IV_PLACEHOLDER";
        internal static string _rRijnKey = "BASE64_KEY_PLACEHOLDER";
        #endregion
    }
}
