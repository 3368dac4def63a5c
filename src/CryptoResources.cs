using System;
using System.Security.Cryptography;
using System.Text;

namespace PriveTix
{
    public class CryptoResources
    {
        /// <summary>
        /// The stored file name of a firmware image: the SHA-256 hash of its plain name, in hex.
        /// </summary>
        public static string GetHashedHexFile(string hexFile)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(hexFile))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Firmware images are stored encrypted, and this build has no decoder for them.
        /// </summary>
        public static void DecryptFile(string encryptedFile, string decryptedFile, string passPhrase, string saltKey)
        {
            throw new NotSupportedException("Encrypted firmware images are not decoded in this build.");
        }
    }
}
