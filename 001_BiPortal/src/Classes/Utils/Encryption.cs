/*
 * Encrypts and decrypts strings with a key derived from a fixed pass phrase. Encrypt draws a fresh
 * random 32-byte salt and 32-byte IV, derives a 32-byte key with Rfc2898DeriveBytes, encrypts the
 * UTF-8 text with Rijndael in CBC mode with PKCS7 padding, and returns Base64 of salt, IV and
 * ciphertext joined in that order. Decrypt splits the same layout apart, derives the same key
 * again from the stored salt and reverses the cipher. Decrypt can read Encrypt's output only while
 * Keysize, the iteration count and the pass phrase stay unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BiPortal.Classes.Utils
{
    public static class Encryption
    {
        // This constant string is used as a seed value in the password
        // derivation function. This value should be changed and kept secure.
        private const int Keysize = 256;
        /// <summary>
        /// Changing the iteration count derives a different key, so text encrypted before the
        /// change would no longer decrypt.
        /// </summary>
        private const int DerivationIterations = 1000;
        /// <summary>
        /// Combined with each stored salt to derive the key in both methods; changing it makes
        /// existing ciphertexts unreadable.
        /// </summary>
        private const string PassPhrase = "PASSPHRASE_PLACEHOLDER";

        // Accepts a string as the value to encrypt
        public static string Encrypt(string plainText)
        {
            // Salt and IV are new on every call, so encrypting the same text twice gives different
            // output.
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(PassPhrase, saltStringBytes, DerivationIterations))
            {
                // 256 / 8 = 32 bytes, a 256-bit key.
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // A 256-bit block size needs a 32-byte IV, which is why the IV comes from the
                    // same 32-byte generator as the salt.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // Writes the final padded block; without it the last block would
                                // be missing from memoryStream.
                                cryptoStream.FlushFinalBlock();
                                // Layout: bytes 0 to 31 are the salt, 32 to 63 the IV, then the
                                // ciphertext. A 5-byte text pads to one 32-byte block, giving 96
                                // bytes, or 128 Base64 characters.
                                var cipherTextBytes = saltStringBytes;
                                cipherTextBytes = cipherTextBytes.Concat(ivStringBytes).ToArray();
                                cipherTextBytes = cipherTextBytes.Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        // Accepts a string to return the decoded value
        public static string Decrypt(string cipherText)
        {
            // Convert.FromBase64String throws a FormatException for input that is not Base64.
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            // The offsets must match Encrypt's layout; for a 96-byte input the ciphertext is bytes
            // 64 to 95.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();
            using (var password = new Rfc2898DeriveBytes(PassPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The buffer is sized to the ciphertext, which is at least as long
                                // as the plaintext; only decryptedByteCount bytes are turned back
                                // into text, so padding is dropped.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Supplies both the salt and the IV in Encrypt.
        /// </summary>
        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }
}
