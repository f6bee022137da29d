/*
 * Verifies RSA signatures on update-manifest fields against a public key built into the assembly.
 * On first use, EnsureChecked decodes the key from Base64Url and requires 2048 bits. It then
 * encodes the key by hand as a DER SubjectPublicKeyInfo and compares that structure's SHA-256
 * fingerprint with an expected value, caching the outcome under a lock. Verify rebuilds the
 * canonical text with BuildSigningText and checks a SHA-256 PKCS#1 v1.5 signature over its UTF-8
 * bytes, but refuses outright unless the key check passed. The DER helpers only build bytes and
 * never parse them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShellCore
{
    // 更新清单 RSA-SHA256 验签：公钥内置在程序集里，
    // 这里只能验签、不能签发。
    // 安全依据是"有私钥才能发布更新" + "内置公钥指纹自检"。
    internal static class UpdateSigning
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set as soon as the check starts, so a key that fails to parse is not parsed again, and
        /// keyTrusted then stays false for the life of the process.
        /// </summary>
        private static bool checkedKey;
        private static bool keyTrusted;
        /// <summary>
        /// Holds the reason the key was rejected, and becomes null once the key is trusted.
        /// </summary>
        private static string keyProblem = "尚未校验";
        private static string fingerprint = "<未计算>";
        /// <summary>
        /// Filled only by EnsureChecked, and read by Verify only after IsTrusted is true.
        /// </summary>
        private static RSAParameters publicKey;

        // 公钥 Modulus/Exponent，Base64Url 编码
        private static string PublicKeyExponentB64Url { get { return "AQAB"; } }
        private static string PublicKeyModulusB64Url { get { return "8TmCBHxVeZzviwA1sZPxhm9L35up9ZHSkf_bODizc4lytS4BNFPNd467J_c7MsZCvU9SY-JsrdepN1AgvmuKHBeRyxMbkjb1uKpfCggvZCmMrrMH1wFpPgNlt0N5DSueKyWqTN30CUNDz5iHy1GNNniEFIBRWArJrgnK7OLz8rHv_aHacG1D8nQmoW_R3pxl59CSgH08wSNSZiNJ2B7F-e0SKZ7xM9OT8wQldRExMjuebOXz7mgfx8yyaObn6CL9M7kmzLhuwp4Q8JT3XKC_3zUywEKuhLIBj2dR-chC_L2BTQ68XH1dZMbfI-IbAdyI6omUixIoBWcOgcTZuHR1WQ"; } }
        // SHA256 of DER-encoded SubjectPublicKeyInfo
        internal static string ExpectedFingerprint { get { return "59:3A:B4:A9:51:56:40:1B:25:0B:1F:F9:27:36:05:A9:9E:DC:44:10:B9:E0:5E:20:81:3A:C9:1D:DF:0D:0A:DA"; } }

        // 自检：内置公钥的指纹
        internal static string Fingerprint
        {
            get { EnsureChecked(); return fingerprint; }
        }

        internal static bool IsTrusted
        {
            get { EnsureChecked(); return keyTrusted; }
        }

        internal static void LogFingerprint()
        {
            EnsureChecked();
            if (keyTrusted)
            {
                Program.LogCategory("安全", "INFO", "内置更新公钥指纹=" + fingerprint + "（自检通过）");
            }
            else
            {
                Program.LogCategory("安全", "ERROR", "内置更新公钥自检失败：" + keyProblem + "；已拒绝联网更新");
            }
        }

        // 规范化验签明文
        internal static string BuildSigningText(bool available, string version, string file, long size, string sha256, string publishedAt, string minVersion)
        {
            // Fields are joined with line feeds in a fixed order, with size in invariant culture
            // and no grouping. true, "1.2", "a.zip", 1024, "ab", "t", "1.0" gives
            // "1\n1.2\na.zip\n1024\nab\nt\n1.0". The signer must produce exactly this text or
            // verification fails.
            return (available ? "1" : "0") + "\n" + version + "\n" + file + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n" + sha256 + "\n" + publishedAt + "\n" + minVersion;
        }

        internal static bool Verify(bool available, string version, string file, long size, string sha256, string publishedAt, string minVersion, string base64Signature)
        {
            // An untrusted key or a missing signature returns false without logging. A signature
            // that is not valid Base64 throws FormatException below, which is logged before false
            // is returned.
            if (!IsTrusted || string.IsNullOrEmpty(base64Signature)) return false;
            try
            {
                byte[] signature = Convert.FromBase64String(base64Signature);
                byte[] data = Encoding.UTF8.GetBytes(BuildSigningText(available, version, file, size, sha256, publishedAt, minVersion));
                using (RSA rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(publicKey);
                    // A well-formed signature that does not match returns false here with no log
                    // entry.
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception e)
            {
                Program.LogCategory("安全", "ERROR", "验签异常：" + e.Message);
                return false;
            }
        }

        private static void EnsureChecked()
        {
            lock (SyncRoot)
            {
                if (checkedKey) return;
                checkedKey = true;
                try
                {
                    byte[] modulus = TrimLeadingZeros(Base64UrlDecode(PublicKeyModulusB64Url));
                    byte[] exponent = TrimLeadingZeros(Base64UrlDecode(PublicKeyExponentB64Url));
                    // Leading zeros are trimmed first, so only a modulus with exactly 256
                    // significant bytes (2048 bits) passes.
                    if (modulus.Length != 256) throw new InvalidOperationException("内置公钥模长不是 2048 位（实际 " + (modulus.Length * 8) + " 位）");
                    if (exponent.Length == 0) throw new InvalidOperationException("内置公钥指数为空");
                    publicKey = new RSAParameters { Modulus = modulus, Exponent = exponent };
                    fingerprint = ComputeFingerprint(publicKey);
                    keyTrusted = string.Equals(fingerprint, ExpectedFingerprint, StringComparison.OrdinalIgnoreCase);
                    keyProblem = keyTrusted ? null : "内置公钥指纹与预期不一致（实际 " + fingerprint + "，预期 " + ExpectedFingerprint + "）";
                }
                catch (Exception e)
                {
                    keyTrusted = false;
                    keyProblem = "内置公钥解析失败：" + e.Message;
                }
            }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            if (string.IsNullOrEmpty(value)) throw new FormatException("Base64URL 字符串为空");
            // Maps the URL alphabet back to standard Base64 and restores padding. A length of 22
            // (remainder 2) gets "==", 23 gets "=", and a multiple of 4 gets none. A remainder of
            // 1 can never be valid Base64.
            string s = value.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("Base64URL 长度不合法");
            }
            return Convert.FromBase64String(s);
        }

        private static byte[] TrimLeadingZeros(byte[] value)
        {
            // Stops one byte short of the end so at least one byte remains: {0,0,5} becomes {5}
            // and {0,0} becomes {0}. An array with no leading zero, or an empty one, is returned
            // as is.
            int offset = 0;
            while (offset < value.Length - 1 && value[offset] == 0) offset++;
            if (offset == 0) return value;
            byte[] trimmed = new byte[value.Length - offset];
            Buffer.BlockCopy(value, offset, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        private static string ComputeFingerprint(RSAParameters key)
        {
            byte[] spki = BuildSubjectPublicKeyInfo(key);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(spki);
                StringBuilder sb = new StringBuilder(hash.Length * 3);
                for (int i = 0; i < hash.Length; i++)
                {
                    if (i > 0) sb.Append(':');
                    // Writes uppercase hex pairs joined by colons, so a 32-byte hash gives 95
                    // characters in the same form as ExpectedFingerprint.
                    sb.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        // RSA 公钥的 SubjectPublicKeyInfo（RFC 5280）：SEQUENCE { algorithm SEQUENCE { OID, NULL }, BIT STRING { RSAPublicKey } }
        private static byte[] BuildSubjectPublicKeyInfo(RSAParameters key)
        {
            byte[] rsaPublicKey = DerSequence(DerInteger(key.Modulus), DerInteger(key.Exponent));
            byte[] algorithmIdentifier = DerSequence(
                new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }, // rsaEncryption (1.2.840.113549.1.1.1)
                new byte[] { 0x05, 0x00 }); // NULL
            byte[] bitString = new byte[rsaPublicKey.Length + 1];
            bitString[0] = 0x00; // 0 unused bits
            Buffer.BlockCopy(rsaPublicKey, 0, bitString, 1, rsaPublicKey.Length);
            return DerSequence(algorithmIdentifier, DerWithTag(0x03, bitString));
        }

        private static byte[] DerInteger(byte[] unsignedBigEndian)
        {
            byte[] value = TrimLeadingZeros(unsignedBigEndian);
            if (value.Length == 0) value = new byte[] { 0 };
            byte[] content;
            // A DER INTEGER is signed, so a value whose top bit is set gets a leading zero byte to
            // stay positive; the new array is zero-filled. {0x80} is encoded 02 02 00 80, and an
            // empty value becomes 02 01 00.
            if ((value[0] & 0x80) != 0)
            {
                content = new byte[value.Length + 1];
                Buffer.BlockCopy(value, 0, content, 1, value.Length);
            }
            else
            {
                content = value;
            }
            return DerWithTag(0x02, content);
        }

        private static byte[] DerSequence(params byte[][] items)
        {
            // Concatenates already-encoded items in argument order under the SEQUENCE tag 0x30, so
            // this order fixes the bytes that get fingerprinted.
            int total = 0;
            foreach (byte[] item in items) total += item.Length;
            byte[] content = new byte[total];
            int offset = 0;
            foreach (byte[] item in items)
            {
                Buffer.BlockCopy(item, 0, content, offset, item.Length);
                offset += item.Length;
            }
            return DerWithTag(0x30, content);
        }

        private static byte[] DerWithTag(byte tag, byte[] content)
        {
            byte[] length = DerLength(content.Length);
            byte[] result = new byte[1 + length.Length + content.Length];
            result[0] = tag;
            Buffer.BlockCopy(length, 0, result, 1, length.Length);
            Buffer.BlockCopy(content, 0, result, 1 + length.Length, content.Length);
            return result;
        }

        private static byte[] DerLength(int length)
        {
            // Lengths under 128 use the one-byte short form. Longer ones use a count byte 0x80|n
            // followed by n big-endian bytes: 300 (0x012C) gives n = 2 and {0x82, 0x01, 0x2C},
            // with the loop writing the low byte last in the array.
            if (length < 128) return new byte[] { (byte)length };
            int lengthBytes = 0;
            for (int n = length; n > 0; n >>= 8) lengthBytes++;
            byte[] result = new byte[lengthBytes + 1];
            result[0] = (byte)(0x80 | lengthBytes);
            for (int i = 0; i < lengthBytes; i++)
            {
                result[lengthBytes - i] = (byte)(length >> (8 * i));
            }
            return result;
        }
    }
}
