using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WindowsService3
{
    /// <summary>
    /// Password-based encryption of the saved layout: AES with a key derived from the password
    /// (PBKDF2 over a random salt), written as base64 of salt, IV and cipher text.
    /// </summary>
    public static class EncDec
    {
        public static string Encrypt(string clearText, string Password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            using (Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(Password, salt, 10000))
            using (Aes aes = Aes.Create())
            {
                aes.Key = pdb.GetBytes(32);
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(salt, 0, salt.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
                        cs.Write(clearBytes, 0, clearBytes.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }
}
