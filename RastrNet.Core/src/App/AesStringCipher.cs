using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App
{
    // AES, ключ из первых 16 символов, ECB + PKCS7, UTF-8.
    public class AesStringCipher
    {
        private readonly Aes aes;

        private string lastError;

        public string LastError
        {
            get
            {
                return lastError;
            }
            private set
            {
                lastError = value;
            }
        }

        /// <summary>
        /// key must not be null. Only its first 16 characters count, so keys that differ only after
        /// that give the same cipher. 16 two-byte characters make 32 UTF-8 bytes and select
        /// AES-256, while 20 bytes are cut to 16.
        /// </summary>
        public AesStringCipher(string key)
        {
            aes = Aes.Create();
            aes.BlockSize = 128;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            string keyText = key.Substring(0, Math.Min(16, key.Length));
            byte[] keyBytes = Encoding.UTF8.GetBytes(keyText);
            // A key of no AES size (fewer than 16 bytes, or multibyte characters) is cut or zero-padded to 16 bytes.
            if (keyBytes.Length != 16 && keyBytes.Length != 24 && keyBytes.Length != 32) Array.Resize(ref keyBytes, 16);
            aes.Key = keyBytes;
            try { Logger.Write(string.Format("[Simple3Des] KeySize={0} Block={1} Mode={2} keyChars={3}", aes.KeySize, aes.BlockSize, aes.Mode, keyText.Length)); } catch { }
        }

        /// <summary>
        /// plainText must not be null.
        /// </summary>
        public string Encrypt(string plainText)
        {
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            using MemoryStream memoryStream = new MemoryStream();
            using CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // FlushFinalBlock writes the PKCS7 padding block before the buffer is read; without it
            // the last block is missing. Empty input still yields one 16-byte block, 24 Base64
            // characters.
            cryptoStream.FlushFinalBlock();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        /// <summary>
        /// Returns "" on any failure, such as bad Base64, a wrong key or bad padding, and stores
        /// the message in LastError. A successful call leaves LastError as it was.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            try
            {
                using MemoryStream stream = new MemoryStream(Convert.FromBase64String(cipherText));
                using CryptoStream cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
                using StreamReader streamReader = new StreamReader(cryptoStream, Encoding.UTF8);
                return streamReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                try { Logger.Write("[Simple3Des] DecryptData FAIL: " + ex.Message); } catch { }
                return "";
            }
        }
    }
}
