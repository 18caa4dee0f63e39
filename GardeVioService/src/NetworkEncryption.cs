/*
 * Encrypts strings with AES under a 32-byte key parsed from the hex FleetNetworkKey app setting,
 * and authenticates them with HMAC-SHA256 under the same key. Encrypt returns Base64 of the IV,
 * the ciphertext and a 32-byte tag, in that order. Decrypt splits that layout, checks the tag,
 * then decrypts. The key is read again on every call and throws when unset or not 64 characters.
 * Null or empty input is returned unchanged by both.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GardeVioService
{
    public static class NetworkEncryption
    {
        /// <summary>
        /// Turns each pair of hex characters into one byte, so "0a" at position 0 becomes key[0] =
        /// 10. A non-hex character makes Convert.ToByte throw FormatException.
        /// </summary>
        private static byte[] GetKey()
        {
            string hexKey = System.Configuration.ConfigurationManager.AppSettings["FleetNetworkKey"];
            // Only the length is checked here; 64 hex characters yield the 32 bytes that AES-256
            // needs.
            if (!string.IsNullOrEmpty(hexKey) && hexKey.Length == 64)
            {
                byte[] key = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    key[i] = Convert.ToByte(hexKey.Substring(i * 2, 2), 16);
                }
                return key;
            }
            throw new InvalidOperationException("[NetworkEncryption] FleetNetworkKey is not configured or invalid. " +
                "Set a 64-character hex key in App.config under FleetNetworkKey.");
        }

        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return plainText;

            byte[] key = GetKey();
            byte[] iv = new byte[16];
            // A fresh random IV on each call makes the same plaintext encrypt to different output
            // each time.
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(iv);

            byte[] encryptedPayload;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (StreamWriter sw = new StreamWriter(cs, Encoding.UTF8))
                    {
                        sw.Write(plainText);
                    }
                    // The writer and CryptoStream are disposed just above, which flushes the final
                    // padded block before ToArray reads the buffer.
                    encryptedPayload = ms.ToArray();
                }
            }

            // The IV comes first, then the ciphertext; for example, 32 ciphertext bytes give 48
            // bytes here and 80 bytes once the tag is added.
            byte[] ivPlusPayload = new byte[16 + encryptedPayload.Length];
            Buffer.BlockCopy(iv, 0, ivPlusPayload, 0, 16);
            Buffer.BlockCopy(encryptedPayload, 0, ivPlusPayload, 16, encryptedPayload.Length);

            byte[] hash;
            // The tag covers the IV as well as the ciphertext, so a change to either fails the
            // check in Decrypt.
            using (var hmac = new HMACSHA256(key))
            {
                hash = hmac.ComputeHash(ivPlusPayload);
            }

            byte[] finalPayload = new byte[ivPlusPayload.Length + 32];
            Buffer.BlockCopy(ivPlusPayload, 0, finalPayload, 0, ivPlusPayload.Length);
            Buffer.BlockCopy(hash, 0, finalPayload, ivPlusPayload.Length, 32);

            return Convert.ToBase64String(finalPayload);
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return cipherText;

            // Input that is not valid Base64 throws FormatException instead of returning empty.
            byte[] rawPayloadAndHash = Convert.FromBase64String(cipherText);
            // 48 bytes is just the IV plus the tag, so at least one ciphertext byte must remain.
            if (rawPayloadAndHash.Length <= 48) return string.Empty;

            byte[] key = GetKey();
            
            // Separate payload and MAC
            int messageLength = rawPayloadAndHash.Length - 32;
            byte[] messagePayload = new byte[messageLength];
            byte[] receivedHash = new byte[32];

            Buffer.BlockCopy(rawPayloadAndHash, 0, messagePayload, 0, messageLength);
            Buffer.BlockCopy(rawPayloadAndHash, messageLength, receivedHash, 0, 32);

            // Verify HMAC before decrypting
            using (var hmac = new HMACSHA256(key))
            {
                byte[] computedHash = hmac.ComputeHash(messagePayload);
                
                bool equal = true;
                // Compares every byte with no early exit.
                for (int i = 0; i < 32; i++)
                {
                    if (computedHash[i] != receivedHash[i])
                    {
                        equal = false;
                    }
                }
                if (!equal) return string.Empty; // Reject tampered data silently
            }

            // Extract IV
            byte[] iv = new byte[16];
            // After the length check, messagePayload holds at least 17 bytes, so raw is never
            // empty.
            byte[] raw = new byte[messagePayload.Length - 16];
            
            Buffer.BlockCopy(messagePayload, 0, iv, 0, 16);
            Buffer.BlockCopy(messagePayload, 16, raw, 0, raw.Length);

            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (MemoryStream ms = new MemoryStream(raw))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    // Bad padding after decryption throws CryptographicException rather than
                    // returning empty.
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Repeats only GetKey's length test, so true does not mean the value is valid hex.
        /// </summary>
        public static bool IsConfigured()
        {
            string hexKey = System.Configuration.ConfigurationManager.AppSettings["FleetNetworkKey"];
            return !string.IsNullOrEmpty(hexKey) && hexKey.Length == 64;
        }
    }
}
