/*
 * Encrypts and decrypts strings with AES. The plaintext is turned into UTF-16 bytes and the
 * ciphertext is carried as Base64. Key and IV both come from the passphrase through PBKDF2
 * (Rfc2898DeriveBytes), with the same salt literal in both methods. Decrypt repeats Encrypt's
 * steps, so both must keep the same salt, derivation order and text encoding to round-trip.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace draneZa
{
    public static class EncryptionHelper
    {
        public static string Encrypt(string clearText, string EncryptionKey)
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            using (Aes encryptor = Aes.Create())
            {
                var pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                // Successive GetBytes calls continue one derived stream: bytes 0–31 become the
                // 256-bit key and bytes 32–47 the IV. Swapping the two calls here or in Decrypt
                // stops round-tripping.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the CryptoStream writes the final padded block, so ms must be
                        // read only after this.
                        cs.Close();
                    }
                    clearText = Convert.ToBase64String(ms.ToArray());
                }
            }
            return clearText;
        }

        public static string Decrypt(string cipherText, string EncryptionKey)
        {
            // Restores '+' characters that URL form decoding turns into spaces; FromBase64String
            // would otherwise skip them as whitespace. Invalid Base64 throws here, outside the
            // try.
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                var pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    try
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                    catch
                    {
                        // A wrong key or damaged ciphertext usually fails the padding check when
                        // the stream closes; any such exception yields an empty string.
                        cipherText = "";
                    }
                }
            }
            return cipherText;
        }
    }
}
