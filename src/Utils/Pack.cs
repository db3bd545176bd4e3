/*
 * One-shot AES encryption under the caller's padding and the default CBC mode, so key32 must be a
 * valid AES key length and key16 sixteen bytes.
 */
using System.Security.Cryptography;

namespace Utils
{
    public static class Pack
    {
        // AES: the key is key32, the IV key16
        public static byte[] Encrypt(byte[] data, byte[] key16, byte[] key32, PaddingMode padding)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Padding = padding;
                using (ICryptoTransform encryptor = aes.CreateEncryptor(key32, key16))
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
