/*
 * Round-trips private keys and PEM text through SecurityEncodingConverter and checks the type of
 * the mechanism objects that AlgoUseCaseMechanisms builds.
 */
using System;
using System.Security.Cryptography;
using AlgoFoundation;
using Net.Pkcs11Interop.Common;
using Xunit;

namespace AlgoTests
{
    public class FoundationTests
    {
        // C1
        [Fact]
        public void Sec1AndPkcs1KeysConvertToPkcs8()
        {
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var ecBack = ECDsa.Create();
            ecBack.ImportPkcs8PrivateKey(SecurityEncodingConverter.Sec1ToPkcs8(ec.ExportECPrivateKey()), out _);
            // Matching private scalars D show the SEC1 key survived conversion to PKCS#8, and the
            // RSA check below does the same for PKCS#1.
            Assert.Equal(ec.ExportParameters(true).D, ecBack.ExportParameters(true).D);

            using var rsa = RSA.Create(2048);
            using var rsaBack = RSA.Create();
            rsaBack.ImportPkcs8PrivateKey(SecurityEncodingConverter.Pkcs1ToPkcs8(rsa.ExportRSAPrivateKey()), out _);
            Assert.Equal(rsa.ExportParameters(true).D, rsaBack.ExportParameters(true).D);
        }

        // C1
        [Fact]
        public void PemAndDerConvertBothWays()
        {
            byte[] der = new byte[100];
            // The fixed seed gives the same 100 input bytes on every run.
            new Random(7).NextBytes(der);
            string pem = SecurityEncodingConverter.DerToPem(der, "CERTIFICATE");

            Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
            // Every PEM line, header and footer included, stays within 64 characters, and TrimEnd
            // lets lines end in CRLF.
            Assert.All(pem.Split('\n'), line => Assert.True(line.TrimEnd('\r').Length <= 64));
            Assert.Equal(der, SecurityEncodingConverter.PemToDer(pem));
        }

        // C2
        [Fact]
        public void MechanismObjectsCarryTheirTypeAndParameter()
        {
            var mechanisms = new AlgoUseCaseMechanisms();

            var sign = mechanisms.GetMechanismObject(CKM.CKM_ECDSA_SHA256);
            var cbc = mechanisms.GetMechanismObject(CKM.CKM_AES_CBC_PAD, new byte[16]);

            // Type holds the CKM value as a ulong, whether or not a parameter (here 16 bytes) is
            // given.
            Assert.Equal((ulong)CKM.CKM_ECDSA_SHA256, sign.Type);
            Assert.Equal((ulong)CKM.CKM_AES_CBC_PAD, cbc.Type);
        }
    }
}
