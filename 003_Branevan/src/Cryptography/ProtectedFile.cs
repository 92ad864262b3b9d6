using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Branevan.Cryptography
{
    /// <summary>
    /// A photo protected by a password: the file keeps its name with Extension added and holds
    /// Magic, a 16-byte salt, a 16-byte IV and the AES-256-CBC encryption of Magic and the photo,
    /// with the key derived from the password (PBKDF2, 10000 rounds).
    /// </summary>
    public static class ProtectedFile
    {
        public const string Extension = ".protected";
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BRANEVAN-PROTECTED1");

        public static bool IsProtected(string path)
        {
            return path != null && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);
        }

        public static string OriginalPath(string path)
        {
            return path.Substring(0, path.Length - Extension.Length);
        }

        public static byte[] Protect(byte[] data, string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(salt);

            using (Aes aes = CreateAes(password, salt))
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Magic.Concat(data).ToArray();
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return Magic.Concat(salt).Concat(aes.IV).Concat(cipher).ToArray();
                }
            }
        }

        /// <summary>
        /// The protected data; a wrong password or a damaged file throws CryptographicException.
        /// </summary>
        public static byte[] Open(byte[] data, string password)
        {
            if (password == null || data.Length < Magic.Length + 32 || !data.Take(Magic.Length).SequenceEqual(Magic))
                throw new CryptographicException("not a protected file");

            byte[] salt = data.Skip(Magic.Length).Take(16).ToArray();
            using (Aes aes = CreateAes(password, salt))
            {
                aes.IV = data.Skip(Magic.Length + 16).Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    int offset = Magic.Length + 32;
                    byte[] plain = decryptor.TransformFinalBlock(data, offset, data.Length - offset);
                    if (!plain.Take(Magic.Length).SequenceEqual(Magic))
                        throw new CryptographicException("wrong password");
                    return plain.Skip(Magic.Length).ToArray();
                }
            }
        }

        /// <summary>
        /// Replaces the photo by its protected file.
        /// </summary>
        public static string Encrypt(string path, string password)
        {
            string target = path + Extension;
            File.WriteAllBytes(target, Protect(File.ReadAllBytes(path), password));
            File.Delete(path);
            return target;
        }

        /// <summary>
        /// Replaces the protected file by its photo.
        /// </summary>
        public static string Decrypt(string path, string password)
        {
            string target = OriginalPath(path);
            File.WriteAllBytes(target, Open(File.ReadAllBytes(path), password));
            File.Delete(path);
            return target;
        }

        private static Aes CreateAes(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, 10000))
                aes.Key = derive.GetBytes(32);
            return aes;
        }
    }
}
