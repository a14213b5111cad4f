using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElviVia.Utility
{
    /// <summary>
    /// Encrypts the SQL the site hands the browser and decrypts it when it comes back: AES with a key
    /// derived from the pass phrase and a random salt; salt and IV travel in front of the cipher text.
    /// </summary>
    public static class StringCipher
    {
        public static string passPhrase = "ElviVia.JsApp.SQL";

        private const int Iterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = Random(16), iv = Random(16);
            using (var aes = Create(passPhrase, salt))
            using (var encryptor = aes.CreateEncryptor(aes.Key, iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(salt.Concat(iv).Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            using (var aes = Create(passPhrase, all.Take(16).ToArray()))
            using (var decryptor = aes.CreateDecryptor(aes.Key, all.Skip(16).Take(16).ToArray()))
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(all, 32, all.Length - 32));
        }

        private static Aes Create(string passPhrase, byte[] salt)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
                aes.Key = key.GetBytes(32);
            return aes;
        }

        private static byte[] Random(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }
    }
}
