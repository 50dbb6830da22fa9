/*
 * Builds Pkcs11Interop mechanism objects from a mechanism enum value, with or without parameters,
 * creating a new MechanismFactory on every call. The string constants list mechanism names, and
 * each string is spelled the same as its constant's name. Nothing here turns those strings into
 * CKM values.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace AlgoFoundation
{
    public class AlgoUseCaseMechanisms
    {
        #region Use Case Mechanisms
        public const string CKM_SHA256_RSA_PKCS = "CKM_SHA256_RSA_PKCS";
        public const string CKM_SHA256_RSA_PKCS_PSS = "CKM_SHA256_RSA_PKCS_PSS";
        public const string CKM_SHA384_RSA_PKCS = "CKM_SHA384_RSA_PKCS";
        public const string CKM_ECDSA_SHA256 = "CKM_ECDSA_SHA256";
        public const string CKM_ECDSA = "CKM_ECDSA";
        public const string CKM_ECDSA_SHA384 = "CKM_ECDSA_SHA384";
        public const string CKM_EC_KEY_PAIR_GEN = "CKM_EC_KEY_PAIR_GEN";
        public const string CKM_ECDSA_KEY_PAIR_GEN = "CKM_ECDSA_KEY_PAIR_GEN";
        public const string CKM_AES_KEY_GEN = "CKM_AES_KEY_GEN";
        public const string CKM_AES_CBC_PAD = "CKM_AES_CBC_PAD";
        public const string CKM_AES_CFB128 = "CKM_AES_CFB128";
        public const string CKM_RSA_PKCS_KEY_PAIR_GEN = "CKM_RSA_PKCS_KEY_PAIR_GEN";
        public const string CKM_SHA1_RSA_PKCS = "CKM_SHA1_RSA_PKCS";
        public const string CKM_RSA_X9_31_KEY_PAIR_GEN = "CKM_RSA_X9_31_KEY_PAIR_GEN";
        public const string CKM_AES_CMAC = "CKM_AES_CMAC";
        public const string CKM_AES_CMAC_GENERAL = "CKM_AES_CMAC_GENERAL";
        public const string CKM_ECDH1_DERIVE = "CKM_ECDH1_DERIVE";
        public const string CKM_AES_OFB0 = "CKM_AES_OFB0";
        public const string CKM_AES_OFB1 = "CKM_AES_OFB1";
        public const string CKM_AES_OFB2 = "CKM_AES_OFB2";
        public const string CKM_AES_OFB3 = "CKM_AES_OFB3";

        #endregion

        /// <summary>
        /// Takes any Enum and unboxes it to CKM, so a null ckm throws NullReferenceException at the
        /// cast. A null parms selects the factory overload that takes no parameters.
        /// </summary>
        public IMechanism GetMechanismObject(Enum ckm, IMechanismParams parms)
        {
            IMechanism m = null;
            MechanismFactory factory;
            factory = new MechanismFactory();

            if (parms == null)
            {
                m = factory.Create((CKM)ckm);
            }
            else
            {
                m = factory.Create((CKM)ckm, parms);
            }

            return m;
        }

        /// <summary>
        /// Works the same way as the IMechanismParams overload but takes raw parameter bytes.
        /// Because parms defaults to null, GetMechanismObject(ckm) resolves here and builds a
        /// mechanism without parameters. Passing a literal null as the second argument is ambiguous
        /// between the two overloads and won't compile, so leave the argument out instead.
        /// </summary>
        public IMechanism GetMechanismObject(Enum ckm, byte[] parms = null)
        {
            IMechanism cryptoMechanism = null;

            MechanismFactory factory;
            factory = new MechanismFactory();

            if (parms == null)
            {
                cryptoMechanism = factory.Create((CKM)ckm);
            }
            else
            {
                cryptoMechanism = factory.Create((CKM)ckm, parms);
            }

            return cryptoMechanism;
        }
    }
}
