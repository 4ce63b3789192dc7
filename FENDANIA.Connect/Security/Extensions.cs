/*
 * Cryptography extension methods. The symmetric overloads all end in EncryptByteArray or
 * DecryptData, which pass SecTools the algorithm and a callback that writes the input bytes to the
 * writer SecTools supplies. The RSA helpers flatten a NameValueCollection for encryption and turn
 * RSAParameters into a semicolon-separated Name=Base64 string and back, and ImportKey reads
 * exactly the format ExportKey writes.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;

namespace FENDANIA.Connect.Security
{
    public static class Extensions
    {
        public static byte[] EncryptData(this SymmetricAlgorithm aesAlg, string dataToEncrypt)
        {
            // The string is encoded as UTF-8, so callers must decode the decrypted bytes as UTF-8
            // to get the text back.
            return EncryptByteArray(aesAlg, Encoding.UTF8.GetBytes(dataToEncrypt));
        }
        public static byte[] EncryptData(this SymmetricAlgorithm aesAlg, byte[] dataToEncrypt)
        {
            return EncryptByteArray(aesAlg, dataToEncrypt);
        }
        public static byte[] EncryptByteArray(this SymmetricAlgorithm aesAlg, byte[] dataToEncrypt)
        {
            return SecTools.EncryptData(
                aesAlg,
                (bw) =>
                {
                    bw.Write(dataToEncrypt);
                });
        }
        public static byte[] DecryptData(this SymmetricAlgorithm aesAlg, byte[] cipherText)
        {
            // This mirrors EncryptByteArray: the cipher text goes through the same kind of writer
            // callback, and the plaintext is whatever SecTools.DecryptData returns.
            return SecTools.DecryptData(
                aesAlg, 
                (bw) =>
                {
                    bw.Write(cipherText);
                });
        }
        public static byte[] EncryptData(this RSACryptoServiceProvider rsa, NameValueCollection nvc, string separator)
        {
            string str = FENDANIA.Connect.Extensions.ToString(nvc, separator);
            // PKCS#1 v1.5 padding limits the plaintext to the key size in bytes minus 11. For a
            // 2048-bit key, the UTF-8 bytes of the joined string can be at most 245, or Encrypt
            // throws.
            return rsa.Encrypt(Encoding.UTF8.GetBytes(str), RSAEncryptionPadding.Pkcs1);
        }
        public static string ExportKey(this RSA rsa, bool includePrivateParameters)
        {
            RSAParameters parameters = rsa.ExportParameters(includePrivateParameters);
            // A public export gives two tokens and a private export gives eight, so a public key
            // becomes "Modulus=...;Exponent=...".
            string[] tokens = new string[includePrivateParameters ? 8 : 2];
            tokens[0] = "Modulus=" + Convert.ToBase64String(parameters.Modulus);
            tokens[1] = "Exponent=" + Convert.ToBase64String(parameters.Exponent);
            if (includePrivateParameters)
            {
                tokens[2] = "P=" + Convert.ToBase64String(parameters.P);
                tokens[3] = "Q=" + Convert.ToBase64String(parameters.Q);
                tokens[4] = "DP=" + Convert.ToBase64String(parameters.DP);
                tokens[5] = "DQ=" + Convert.ToBase64String(parameters.DQ);
                tokens[6] = "InverseQ=" + Convert.ToBase64String(parameters.InverseQ);
                tokens[7] = "D=" + Convert.ToBase64String(parameters.D);
            }
            return string.Join(";", tokens);
        }
        public static RSAParameters ImportKey(this RSA rsa, string strParameters)
        {
            RSAParameters parameters = new RSAParameters();
            // Every segment needs an '='. A segment without one, including the single empty
            // segment from an empty input, makes IndexOf return -1, and then Substring throws.
            // Unknown names are skipped, and a repeated name keeps its last value.
            foreach (string strPart in strParameters.Split(';'))
            {
                int index = strPart.IndexOf('=');
                string strPart1 = strPart.Substring(0, index);
                byte[] strPart2 = Convert.FromBase64String(strPart.Substring(index + 1));
                switch (strPart1)
                {
                    case "Modulus":
                        parameters.Modulus = strPart2; break;
                    case "Exponent":
                        parameters.Exponent = strPart2; break;
                    case "P":
                        parameters.P = strPart2; break;
                    case "Q":
                        parameters.Q = strPart2; break;
                    case "DP":
                        parameters.DP = strPart2; break;
                    case "DQ":
                        parameters.DQ = strPart2; break;
                    case "InverseQ":
                        parameters.InverseQ = strPart2; break;
                    case "D":
                        parameters.D = strPart2; break;
                }
            }
            // With a null rsa, the key string is only parsed and returned.
            if (rsa != null)
                rsa.ImportParameters(parameters);

            return parameters;
        }
    }
}
