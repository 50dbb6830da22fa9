/*
 * Defines integer codes for certificate kinds and the string keys that name the inputs of a
 * certificate update. Each key has a Description attribute from System.ComponentModel that gives
 * readable text. The keys only name arguments; no code here reads or checks their values.
 */
using System.ComponentModel;

namespace AlgoFoundation
{
    public class UpdateCertificateType
    {
        /// <summary>
        /// These are plain int constants, not an enum, so nothing here limits a value to 0, 1 or 2;
        /// zero stands for no valid type.
        /// </summary>
        public const int INVALID = 0;
        public const int X509 = 1;                        // for X509
        public const int WISUN = 2;                       // for Wi-SUN
    }

    public class AlgoUpdateCertificateArgs
    {
        /// <summary>
        /// Lookups match on each key's string, while the Description text is only for display, so
        /// renaming a constant keeps the key but editing its string value does not.
        /// </summary>
        [Description("Template certificate bytes")]
        public const string TEMPLATE_CERTIFICATE = "TemplateCertBytes";

        [Description("Signing certificate bytes")]
        public const string SIGNING_CERTIFICATE = "SigningCertBytes";

        [Description("Private key bytes")]
        public const string PRIVATE_KEY = "PrivateKeyBytes";

        [Description("Public key bytes")]
        public const string PUBLIC_KEY = "PublicKeyBytes";

        [Description("Serial number bytes")]
        public const string SERIAL_NUMBER = "SerialNoBytes";

        [Description("Subject Common Name (CN) string")]
        public const string SUBJECT_COMMON_NAME = "SubjectCnString";

        [Description("Start date string")]
        public const string START_DATE = "StartDateString";

        [Description("End date string")]
        public const string END_DATE = "EndDateString";

        [Description("Subject Alternative Name (SAN) string")]
        public const string SUBJECT_ALTERNATIVE_NAME = "SubjectAltNameString";

        [Description("Signature OID string")]
        public const string SIGNATURE_OID = "SignatureOidString";

        [Description("Distinguished Name (DN) pairs string")]
        public const string DISTINGUISHED_NAME_PAIRS = "DistinguishedNamePairsString";

        [Description("CertificateType (class) integer")]
        public const string CERTIFICATE_TYPE = "CertificateTypeInt";

        [Description("Wi-SUN Customer Sub OID string")]
        public const string WISUN_CUSTOMER_SUB_OID = "WiSunCustomerSubOidString";

        [Description("Public key algorithm OID")]
        public const string PUBLIC_KEY_ALG_OID = "PublicKeyAlgOid";
    }

}
