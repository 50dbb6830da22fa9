/*
 * Collects object identifier strings in dotted form. EccCurve names elliptic curves by their OIDs,
 * grouped into prime-field, binary-field, Brainpool and Koblitz sets. SignatureAlgo names ECDSA
 * and RSA signature algorithms. All values are plain const strings.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace AlgoFoundation
{
    // Reference: http://www.oid-info.com/get/1.2.840.10045.3.1.7
    public class EccCurve
    {
        #region Elliptic Curve Cryptography - Standard Curves
        // ANSI X9.62 / SEC prime field curves:
        public const string ECC_P_192_CURVE = "1.2.840.10045.3.1.1";
        /// <summary>
        /// P-224 through P-521 sit under the 1.3.132 arc, while P-192 and P-256 sit under
        /// 1.2.840.10045, so the prefix alone doesn't tell the family apart.
        /// </summary>
        public const string ECC_P_224_CURVE = "1.3.132.0.33";
        public const string ECC_P_256_CURVE = "1.2.840.10045.3.1.7";
        public const string ECC_P_384_CURVE = "1.3.132.0.34";
        public const string ECC_P_521_CURVE = "1.3.132.0.35";

        // SEC characteristic two field curves:
        public const string ECC_B_163_CURVE = "1.3.132.0.15";
        /// <summary>
        /// B and K curves of the same size have separate OIDs; for example, 233 bits ends in 27 for
        /// B and in 26 for K.
        /// </summary>
        public const string ECC_B_233_CURVE = "1.3.132.0.27";
        public const string ECC_B_283_CURVE = "1.3.132.0.17";
        public const string ECC_B_409_CURVE = "1.3.132.0.37";
        public const string ECC_B_571_CURVE = "1.3.132.0.39";
        public const string ECC_K_163_CURVE = "1.3.132.0.1";
        public const string ECC_K_233_CURVE = "1.3.132.0.26";
        public const string ECC_K_283_CURVE = "1.3.132.0.16";
        public const string ECC_K_409_CURVE = "1.3.132.0.36";
        public const string ECC_K_571_CURVE = "1.3.132.0.38";

        // RFC 5639 Brainpool curves:
        public const string ECC_BRAINPOOL_P160_R1_CURVE = "1.3.36.3.3.2.8.1.1.1";
        /// <summary>
        /// Brainpool r1 OIDs differ only in the last arc, which runs through the odd numbers 1 to
        /// 13 as the size grows from 160 to 512.
        /// </summary>
        public const string ECC_BRAINPOOL_P192_R1_CURVE = "1.3.36.3.3.2.8.1.1.3";
        public const string ECC_BRAINPOOL_P224_R1_CURVE = "1.3.36.3.3.2.8.1.1.5";
        public const string ECC_BRAINPOOL_P256_R1_CURVE = "1.3.36.3.3.2.8.1.1.7";
        public const string ECC_BRAINPOOL_P320_R1_CURVE = "1.3.36.3.3.2.8.1.1.9";
        public const string ECC_BRAINPOOL_P384_R1_CURVE = "1.3.36.3.3.2.8.1.1.11";
        public const string ECC_BRAINPOOL_P512_R1_CURVE = "1.3.36.3.3.2.8.1.1.13";

        // SEC Koblitz curves:
        public const string ECC_SEC_P160_K1_CURVE = "1.3.132.0.9";
        /// <summary>
        /// The last arc doesn't follow key size: 256 bits ends in 10, while 160 bits ends in 9.
        /// </summary>
        public const string ECC_SEC_P192_K1_CURVE = "1.3.132.0.31";
        public const string ECC_SEC_P224_K1_CURVE = "1.3.132.0.32";
        public const string ECC_SEC_P256_K1_CURVE = "1.3.132.0.10";
        #endregion
    }

    // References: http://www.oid-info.com/cgi-bin/display?oid=1.2.840.10045.4.3.2
    public class SignatureAlgo
    {
        #region ECDSA and RSA signature algorithms
        /// <summary>
        /// The two ECDSA OIDs differ only in the last arc (2 for SHA-256, 3 for SHA-384), and the
        /// three RSA ones share the 1.2.840.113549.1.1 prefix with endings 5, 11 and 12.
        /// </summary>
        public const string SHA256_ECDSA = "1.2.840.10045.4.3.2";
        public const string SHA384_ECDSA = "1.2.840.10045.4.3.3";
        public const string SHA1_RSA = "1.2.840.113549.1.1.5";
        public const string SHA256_RSA = "1.2.840.113549.1.1.11";
        public const string SHA384_RSA = "1.2.840.113549.1.1.12";
        #endregion
    }
}
