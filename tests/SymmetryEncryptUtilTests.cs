/*
 * Round-trips text through SymmetryEncryptUtil and pins GetMD5 to fixed hex digests, including a
 * non-ASCII input.
 */
using System.Security.Cryptography;
using fenvolix.Utils;
using Xunit;

namespace fenvolix.Tests
{
    public class SymmetryEncryptUtilTests
    {
        [Fact]
        public void DecryptGivesBackWhatEncryptWasGiven()
        {
            // The Chinese names make the round trip cover non-ASCII characters, not only ASCII.
            string json = "{\"fromCode\":\"en-US\",\"fromCodeName\":\"英语（美国）\",\"toCodeName\":\"中文（繁體）\"}";
            string cipherText = SymmetryEncryptUtil.Encrypt(json);

            Assert.NotEqual(json, cipherText);
            Assert.Equal(json, SymmetryEncryptUtil.Decrypt(cipherText));
        }

        [Fact]
        public void GetMD5GivesTheStandardHex()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", SymmetryEncryptUtil.GetMD5("abc"));
            // Pins the text encoding GetMD5 hashes with, since another encoding would give a
            // different digest.
            Assert.Equal("a7bac2239fcdcb3a067903d8077c4a07", SymmetryEncryptUtil.GetMD5("中文"));
        }

        [Fact]
        public void DecryptThrowsOnTextEncryptDidNotMake()
        {
            // Base64 of "not encrypted": 13 bytes, not whole AES blocks.
            Assert.ThrowsAny<CryptographicException>(() => SymmetryEncryptUtil.Decrypt("bm90IGVuY3J5cHRlZA=="));
        }
    }
}
