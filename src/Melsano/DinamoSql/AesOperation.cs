/*
 * Encrypts and decrypts strings with AES in the CBC mode and PKCS7 padding that Aes.Create uses by
 * default, taking the key as UTF-8 text and the IV from a user name padded to 16 characters.
 * EncryptString writes UTF-8 text and returns Base64, and DecryptString reverses this only when
 * given the same key and user. DinamoHsm.readConfig uses DecryptString to recover HSM passwords.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melsano.DinamoSql
{
    public class AesOperation
    {
        /// <summary>
        /// Encripta un texto, usando un key de N caracteres y una palabra de 16 caracteres en codificación UTF8
        /// </summary>
        /// <param name="key">Key secreto (encriptador) de N caracteres</param>
        /// <param name="user">Usuario: palabra de 16 caracteres en codificación UTF8</param>
        /// <param name="plainText"></param>
        /// <returns>String en base64 encriptado</returns>
        public static string EncryptString(string key, string user, string plainText)
        {
            // Pads with '0' or cuts to 16 characters, so "ana" gives "ana0000000000000". The IV
            // must be exactly 16 bytes, so a non-ASCII character makes the UTF-8 form longer and
            // the IV setter throws.
            user = user.PadRight(16, '0').Substring(0, 16);
            byte[] userBuffer = Encoding.UTF8.GetBytes(user);
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                // The key's UTF-8 byte length must be 16, 24 or 32, or the setter throws.
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = userBuffer;
                var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // Read only after disposing the writer has closed the CryptoStream, which
                        // writes the final padded block. Reading earlier would miss that block.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            return Convert.ToBase64String(encrypted);
        }

        public static string DecryptString(string key, string user, string cipherText)
        {
            user = user.PadRight(16, '0').Substring(0, 16);
            byte[] userBuffer = Encoding.UTF8.GetBytes(user);

            // Malformed Base64 fails here, before any AES setup. A wrong key or user usually fails
            // on padding when the stream is read.
            byte[] cipherTextBuffer = Convert.FromBase64String(cipherText);

            // Create an Aes object  
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Encoding.UTF8.GetBytes(key);
                aesAlg.IV = userBuffer;
                var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                using (MemoryStream msDecrypt = new MemoryStream(cipherTextBuffer))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }

}
