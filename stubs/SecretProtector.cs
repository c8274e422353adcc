// Stand-in for Windows DPAPI (ProtectedData, LocalMachine scope) on systems without it: AES-GCM with a
// random 256-bit key kept in a file (mode 0600) in the data directory. Output is base64 of
// nonce + tag + ciphertext; damaged input throws CryptographicException or FormatException.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorneTec.MailRelay.Configuration
{
    internal static class SecretProtector
    {
        private const string KeyFileName = "secret.key";
        private static readonly object Sync = new object();

        public static string Protect(string plain, string directory)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain);
            byte[] result = new byte[12 + 16 + data.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, 12));
            using (var aes = new AesGcm(Key(directory), 16))
                aes.Encrypt(result.AsSpan(0, 12), data, result.AsSpan(28), result.AsSpan(12, 16));
            return Convert.ToBase64String(result);
        }

        public static string Unprotect(string protectedValue, string directory)
        {
            byte[] data = Convert.FromBase64String(protectedValue);
            if (data.Length < 28) throw new CryptographicException("The protected value is too short.");
            byte[] plain = new byte[data.Length - 28];
            using (var aes = new AesGcm(Key(directory), 16))
                aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// Unlike DPAPI's machine scope, where every process on the computer unprotects with a key
        /// the system holds, the key here belongs to the directory passed in, so a value protected
        /// with one directory fails to unprotect against another directory's key file.
        /// </summary>
        private static byte[] Key(string directory)
        {
            string path = Path.Combine(directory, KeyFileName);
            lock (Sync)
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(directory);
                    byte[] key = RandomNumberGenerator.GetBytes(32);
                    try
                    {
                        var options = new FileStreamOptions
                        {
                            Mode = FileMode.CreateNew,
                            Access = FileAccess.Write,
                            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                        };
                        using (var fs = new FileStream(path, options))
                            fs.Write(key, 0, key.Length);
                        return key;
                    }
                    catch (IOException) when (File.Exists(path)) { } // another process created it first
                }
                byte[] stored = File.ReadAllBytes(path);
                if (stored.Length != 32) throw new CryptographicException("The key file " + path + " is damaged.");
                return stored;
            }
        }
    }
}
