/*
 * Stores a key given as base64 in a file under the user's local application data, encrypted with
 * Windows DPAPI for the current user, and returns it as base64. GetKey returns null until SaveKey
 * has written the file, and HasKey only checks that the file exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GardeVio
{
    public static class KeyManager
    {
        private static readonly string KeyFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GardeVio", "secret.key");
        /// <summary>
        /// Protect and Unprotect must receive the same entropy bytes; changing them makes files
        /// already written unreadable, and GetKey then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GardeVio_Entropy_2025");

        public static void SaveKey(string base64Key)
        {
            try
            {
                if (string.IsNullOrEmpty(base64Key))
                    throw new ArgumentNullException(nameof(base64Key));

                // Invalid base64 throws FormatException here, which is logged and rethrown just
                // like the empty-input error above.
                byte[] keyBytes = Convert.FromBase64String(base64Key);
                byte[] protectedData = ProtectedData.Protect(keyBytes, Entropy, DataProtectionScope.CurrentUser);

                string dir = Path.GetDirectoryName(KeyFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Overwrites any existing key file.
                File.WriteAllBytes(KeyFilePath, protectedData);
                Logger.Log("AES Key saved securely via DPAPI.");
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to save AES key: " + ex.Message);
                throw;
            }
        }

        public static string GetKey()
        {
            try
            {
                if (!File.Exists(KeyFilePath))
                {
                    Logger.Log("AES Key file not found.");
                    return null;
                }

                byte[] protectedData = File.ReadAllBytes(KeyFilePath);
                // With CurrentUser scope, only the same Windows account can decrypt the file;
                // under another account Unprotect throws and the caller gets null.
                byte[] key = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(key);
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to retrieve AES key: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True even when the file cannot be decrypted, in which case GetKey still returns null.
        /// </summary>
        public static bool HasKey()
        {
            return File.Exists(KeyFilePath);
        }
    }
}
