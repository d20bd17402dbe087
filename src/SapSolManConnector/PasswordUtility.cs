/*
 * Encrypts and decrypts strings with AES so passwords can be stored as Base64 text; the element
 * event handler uses Decrypt to recover the SolMan password from the config store. Both methods
 * derive the same 32-byte key and 16-byte IV from the same passphrase and salt, which lets Decrypt
 * reverse Encrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SapSolManConnector
{
    public class PasswordUtility
    {
        //method to encrypt user password
        public static string Encrypt(string encryptString)
        {
            string key = "CHANGE_ME_ENCRYPTION_KEY";
            // Uses UTF-16 bytes, so 'ab' gives 4 bytes, which AES pads to one 16-byte block and
            // which come out as 24 Base64 characters.
            byte[] clearBytes = Encoding.Unicode.GetBytes(encryptString);
            using (Aes encryptor = Aes.Create())
            {
                using (var pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }))
                {
                    encryptor.Key = pdb.GetBytes(32);
                    // The second GetBytes call continues the derived stream, so the IV is the 16
                    // bytes after the key, and Decrypt must repeat the calls in this order.
                    encryptor.IV = pdb.GetBytes(16);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(clearBytes, 0, clearBytes.Length);
                            // Closing flushes the final padded block into ms before ToArray reads
                            // it.
                            cs.Close();
                        }
                        encryptString = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }

            return encryptString;
        }

        //method to decrypt user password
        public static string Decrypt(string cipherText)
        {
            string key = "CHANGE_ME_ENCRYPTION_KEY";
            // Spaces are turned back into '+' so that Base64 text whose plus signs became spaces
            // still decodes. A null input throws here.
            cipherText = cipherText.Replace(" ", "+");
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                using (Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }))
                {
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        // The bytes are decoded as UTF-16 to mirror Encrypt, and a wrong key or
                        // damaged data fails before this point.
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
            }
            return cipherText;
        }

    }
}
