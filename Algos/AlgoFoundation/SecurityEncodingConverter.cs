/*
 * Converts private keys and their text form: SEC1 EC and PKCS#1 RSA keys are re-exported as PKCS#8
 * DER, and PEM text is turned into DER bytes and back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AlgoFoundation
{
    public static class SecurityEncodingConverter
    {
        public static byte[] Sec1ToPkcs8(byte[] sec1Der)
        {
            using ECDsa ecdsa = ECDsa.Create();
            // The count of bytes read is discarded, so extra data after the key goes unreported.
            ecdsa.ImportECPrivateKey(sec1Der, out _);
            return ecdsa.ExportPkcs8PrivateKey();
        }

        public static byte[] Pkcs1ToPkcs8(byte[] pkcs1Der)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportRSAPrivateKey(pkcs1Der, out _);
            return rsa.ExportPkcs8PrivateKey();
        }

        public static byte[] PemToDer(string pem)
        {
            // The non-greedy match removes only the BEGIN label line, whatever key type it names.
            string base64 = Regex.Replace(pem, @"-+BEGIN.*?-+", string.Empty);
            base64 = Regex.Replace(base64, @"-+END.*?-+", string.Empty);
            base64 = base64.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            return Convert.FromBase64String(base64);
        }

        public static string DerToPem(byte[] derBytes, string pemType)
        {
            string base64 = Convert.ToBase64String(derBytes);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"-----BEGIN {pemType}-----");
            // Wraps the base64 at 64 characters per line; a 100-character body gives lines of 64
            // and 36.
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.AppendLine(base64.Substring(i, Math.Min(64, base64.Length - i)));
            }
            sb.AppendLine($"-----END {pemType}-----");
            return sb.ToString();
        }
    }
}
