/*
 * Encrypts and decrypts strings with DES, using Base64 as the text form of the cipher bytes, and
 * uses the decryption to turn the encrypted connection string in the application settings into
 * plain text. Encrypt and Decrypt build the key the same way and use the same constant IV, so text
 * produced by Encrypt is read back by Decrypt given the same key string.
 */
using System;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;

namespace Cryptographys
{
    public class Cryptography
    {
        public static string Decrypt(string stringToDecrypt, string sEncryptionKey)
        {
            byte[] key = { };
            byte[] IV = { 10, 20, 30, 40, 50, 60, 70, 80 };
            byte[] inputByteArray = new byte[stringToDecrypt.Length];

            try
            {
                // DES needs an 8-byte key, so the first 8 characters are taken and UTF-8 encoded;
                // a key shorter than 8 characters throws in Substring, and non-ASCII characters
                // give more than 8 bytes and make the decryptor fail, and both cases end in the
                // catch.
                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                inputByteArray = Convert.FromBase64String(stringToDecrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock processes the last block and removes its padding; a padding
                // mismatch from a wrong key or damaged input throws here.
                cs.FlushFinalBlock();
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                return encoding.GetString(ms.ToArray());
            }
            catch (Exception)
            {
                // Any failure, including input that is not valid Base64, returns an empty string,
                // which callers cannot tell apart from an empty plaintext.
                return string.Empty;
            }
        }

        public static string Encrypt(string stringToEncrypt, string sEncryptionKey)
        {
            byte[] key = { };
            byte[] IV = { 10, 20, 30, 40, 50, 60, 70, 80 };
            try
            {
                // The key is built exactly as in Decrypt, so the same key string is needed to read
                // the result back.
                key = System.Text.Encoding.UTF8.GetBytes(sEncryptionKey.Substring(0, 8));
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(key, IV), CryptoStreamMode.Write);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                return Convert.ToBase64String(ms.ToArray());
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string GetDecryptedConnectionString()
        {
            // ToString is called on the setting's value, so a missing ConnectionString setting
            // throws here instead of returning an empty string.
            string strConnection = ConfigurationSettings.AppSettings["ConnectionString"].ToString();
            string strDecryptedString = Decrypt(strConnection, "YOUR_ENCRYPTION_KEY");
            return strDecryptedString;

        }
    }

}
