/*
 * Encrypts and decrypts strings with RijndaelManaged. The key string, or the class's fixed key
 * when it is blank, becomes ASCII bytes whose SHA-256 hash is the 256-bit key and whose MD5 hash
 * is the 128-bit IV. Encryption turns text into UTF-8 bytes, transforms them and returns Base64,
 * and decryption reverses each step. Because both directions derive the same key and IV from the
 * same key string, no IV needs storing. GenerateEncryptionKey instead returns the Base64 key of a
 * new algorithm instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvnoVel
{
    public class Crypto
    {
        private const string GenericSecretKey = "<generic-secret-key>";

        public static string GenerateEncryptionKey()
        {
            return GenerateEncryptionKey(null);
        }

        public static string GenerateEncryptionKey(SymmetricAlgorithm algorithm)
        {
            // A null argument falls back to the platform's default symmetric algorithm; reading
            // Key makes the instance generate a random key if none was set.
            var encryptionManager = algorithm ?? SymmetricAlgorithm.Create();
            return Convert.ToBase64String(encryptionManager.Key);
        }

        public static string EncryptText(string text, string key)
        {
            return EncryptText(text, GetRijndaelEncryptionManager(key));
        }

        public static string EncryptText(string text, SymmetricAlgorithm algorithm)
        {
            try
            {
                byte[] byteArrayToEncrypt = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(ExecuteAlgorithm(byteArrayToEncrypt, algorithm.CreateEncryptor()));
            }
            catch
            {
                throw;
            }
        }

        public static string EncryptText(string text)
        {
            return EncryptText(text, GetRijndaelEncryptionManager(string.Empty));
        }

        public static string DecryptText(string text, string key)
        {
            return DecryptText(text, GetRijndaelEncryptionManager(key));
        }

        public static string DecryptText(string encryptedText, SymmetricAlgorithm algorithm)
        {
            try
            {
                byte[] byteArrayToDecrypt = Convert.FromBase64String(encryptedText);
                return Encoding.UTF8.GetString(ExecuteAlgorithm(byteArrayToDecrypt, algorithm.CreateDecryptor()));
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static string DecryptText(string text)
        {
            return DecryptText(text, GetRijndaelEncryptionManager(string.Empty));
        }

        private static void SetSecretKey(ref string key)
        {
            // A blank or whitespace-only key selects GenericSecretKey; a null key throws
            // NullReferenceException at Trim.
            if (key.Trim().Length == 0)
            {
                key = GenericSecretKey;
            }
        }

        private static RijndaelManaged GetRijndaelEncryptionManager(string key)
        {
            SetSecretKey(ref key);
            byte[] keyToByteArray = Encoding.ASCII.GetBytes(key);

            SHA256Managed hash = new SHA256Managed();
            RijndaelManaged encryptionManager = new RijndaelManaged();
            MD5CryptoServiceProvider ivManager = new MD5CryptoServiceProvider();

            // KeySize and BlockSize are set before Key and IV because the assigned arrays must
            // match them: SHA-256 yields 32 bytes (256 bits) and MD5 yields 16 bytes (128 bits).
            encryptionManager.KeySize = 256;
            encryptionManager.Key = hash.ComputeHash(keyToByteArray);
            encryptionManager.BlockSize = 128;
            encryptionManager.IV = ivManager.ComputeHash(keyToByteArray);

            return encryptionManager;
        }

        private static byte[] ExecuteAlgorithm(byte[] byteArray, ICryptoTransform cryptoTransform)
        {
            byte[] finalByteArray;

            using (MemoryStream memoryStream = new MemoryStream(byteArray.Length))
            {
                using (CryptoStream cryptoStream =
                    new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(byteArray, 0, byteArray.Length);
                    // Writes the padded last block, which ToArray would otherwise miss. With the
                    // default PKCS7 padding, 5 bytes of text encrypt to one 16-byte block, which
                    // Base64 turns into 24 characters.
                    cryptoStream.FlushFinalBlock();

                    finalByteArray = memoryStream.ToArray();
                }
            }

            return finalByteArray;
        }
    }
}
