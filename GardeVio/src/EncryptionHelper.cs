using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GardeVio
{
    /// <summary>
    /// AES-256 encryption of the values the app keeps in the registry and settings. The key lives
    /// in KeyManager's per-user key file and is made on first use. Each cipher text is Base64 of a
    /// fresh IV followed by the CBC cipher text.
    /// </summary>
    public static class EncryptionHelper
    {
        private const string SaltRegistryPath = @"Software\GardeVio";
        private const string SaltValueName = "EncryptionSalt";
        private static readonly object _keyLock = new object();
        private static byte[] _key;

        public static string EncryptText(string plainText)
        {
            if (plainText == null) plainText = string.Empty;
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = GetKey();
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns "" for an empty, malformed or foreign cipher text; never throws, since callers
        /// read registry values with it outside any try.
        /// </summary>
        public static string DecryptText(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return string.Empty;
            try
            {
                byte[] data = Convert.FromBase64String(cipherText);
                if (data.Length < 32) return string.Empty;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = GetKey();
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(data, 0, iv, 0, 16);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("EncryptionHelper.DecryptText failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// A random 16-byte salt made once and kept under HKCU\Software\GardeVio, so values derived
        /// from it (the licence integrity HMAC) stay the same from run to run.
        /// </summary>
        public static byte[] GetOrCreateSalt()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SaltRegistryPath))
            {
                if (key.GetValue(SaltValueName) is string stored)
                {
                    try
                    {
                        byte[] salt = Convert.FromBase64String(stored);
                        if (salt.Length >= 16) return salt;
                    }
                    catch (FormatException) { }
                }

                byte[] fresh = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(fresh);
                key.SetValue(SaltValueName, Convert.ToBase64String(fresh));
                return fresh;
            }
        }

        private static byte[] GetKey()
        {
            lock (_keyLock)
            {
                if (_key != null) return _key;
                string stored = KeyManager.GetKey();
                if (!string.IsNullOrEmpty(stored))
                {
                    byte[] existing = Convert.FromBase64String(stored);
                    if (existing.Length == 32) return _key = existing;
                }

                byte[] fresh = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(fresh);
                KeyManager.SaveKey(Convert.ToBase64String(fresh));
                return _key = fresh;
            }
        }
    }
}
