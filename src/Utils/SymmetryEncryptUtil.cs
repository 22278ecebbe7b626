/*
 * Each call creates and disposes its own Aes object with the same fixed key and IV, so the methods
 * keep no state and anything Encrypt produces decrypts back to the same text. GetMD5 gives 32
 * lowercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace fenvolix.Utils
{
    /// <summary>
    /// 请求与返回数据（"dt"）的对称加密：AES-CBC，结果为 Base64 文本；"m5" 为明文 UTF-8 的 MD5。
    /// 后端替身与测试编译同一文件，所以这里不能引用 WPF。
    /// </summary>
    public static class SymmetryEncryptUtil
    {
        /// <summary>
        /// The key is 32 UTF-8 bytes, which selects AES-256; the IV is 16 bytes, one AES block, as
        /// CBC needs.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("fenvolix.request.payload.key.256");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("fenvolix.iv.0128");

        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                // EncryptCbc pads with PKCS7; for example, 5 input bytes become one 16-byte block,
                // which is 24 Base64 characters.
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), IV));
            }
        }

        /// <summary>
        /// 不是 Encrypt 生成的文本会抛出 FormatException 或 CryptographicException。
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), IV));
            }
        }

        public static string GetMD5(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
