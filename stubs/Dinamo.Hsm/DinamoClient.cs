// Stand-in for the Dinamo HSM vendor's .NET client library, which can't be had here. It keeps the
// keys in this process instead of a device: one RSA 2048 key and one AES key per key id, made on
// first use. Swap it for the real Dinamo.Hsm.dll to reach a real HSM.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Dinamo.Hsm
{
    public class DinamoClient
    {
        public enum HASH_ALG
        {
            DHSM_HASH_SHA256
        }

        private static readonly ConcurrentDictionary<string, RSA> rsaKeys = new ConcurrentDictionary<string, RSA>();
        private static readonly ConcurrentDictionary<string, byte[]> aesKeys = new ConcurrentDictionary<string, byte[]>();
        private bool connected;

        public void Connect(string address, string user, string password)
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public byte[] SignHash(string keyId, byte[] hash, HASH_ALG alg)
        {
            return rsaKey(keyId).SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public byte[] KEKEncode(string keyId, byte[] data)
        {
            return rsaKey(keyId).Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }

        public byte[] KEKDecode(string keyId, byte[] data)
        {
            return rsaKey(keyId).Decrypt(data, RSAEncryptionPadding.OaepSHA1);
        }

        /// <summary>AES-CBC with the key id's key; the random IV leads the result.</summary>
        public byte[] EncryptDefault(string keyId, byte[] data)
        {
            using (var aes = aesKey(keyId))
            {
                var encrypted = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                var ret = new byte[aes.IV.Length + encrypted.Length];
                aes.IV.CopyTo(ret, 0);
                encrypted.CopyTo(ret, aes.IV.Length);
                return ret;
            }
        }

        public byte[] DecryptDefault(string keyId, byte[] data)
        {
            using (var aes = aesKey(keyId))
            {
                var iv = new byte[aes.IV.Length];
                Array.Copy(data, iv, iv.Length);
                return aes.CreateDecryptor(aes.Key, iv).TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
            }
        }

        private RSA rsaKey(string keyId)
        {
            checkConnected();
            return rsaKeys.GetOrAdd(keyId, id => new RSACryptoServiceProvider(2048));
        }

        private Aes aesKey(string keyId)
        {
            checkConnected();
            var aes = Aes.Create();
            aes.Key = aesKeys.GetOrAdd(keyId, id => Aes.Create().Key);
            return aes;
        }

        private void checkConnected()
        {
            if (!connected)
                throw new InvalidOperationException("Not connected to the HSM");
        }
    }
}
