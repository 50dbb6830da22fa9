/*
 * Tests AlgoHsmCall by sending each request through the BaseAlgo host callback, where
 * SimulatedHsm.ProvideChipData answers it. xUnit builds a new instance for every test, so each
 * test gets its own BaseAlgo, handler and object handles. The tests cover random bytes, data
 * objects, EC signing, AES encryption, and certificate update, merge and verification. The last
 * test shows that without a handler every call is refused with ViperException.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlgoBase;
using AlgoFoundation;
using DataIO.Hsm;
using ViperExceptions;
using Xunit;

namespace AlgoTests
{
    /// <summary>
    /// B5: AlgoHsmCall through the host callback, answered by the stand-in HSM.
    /// </summary>
    public class HsmTests
    {
        /// <summary>
        /// Every test uses this. Its requests are answered only because the constructor subscribes
        /// the handler first.
        /// </summary>
        private readonly AlgoHsmCall _call;
        private readonly byte[] _data = Encoding.ASCII.GetBytes("S32K1 unique id 0123456789");

        public HsmTests()
        {
            var algo = new BaseAlgo();
            // Without this subscription nothing answers the host callback, and calls throw, as
            // MissingAnswerIsRefused shows.
            algo.SentrixProcessData += new SimulatedHsm().ProvideChipData;
            _call = algo.HsmCall;
        }

        [Fact]
        public void RandomAndObjects()
        {
            Assert.Equal(24, _call.GetRandom(24).Length);
            // Two 16-byte draws from a working generator match with negligible probability, so
            // equality would mean a fixed answer.
            Assert.NotEqual(_call.GetRandom(16), _call.GetRandom(16));

            string handle = _call.CreateObject("CKO_DATA", _data);
            Assert.Equal(_data, _call.GetDataObject(handle));
            _call.DestroyDataObject(handle);
            // Once the object is destroyed, its handle no longer resolves, and the lookup throws
            // instead of returning stale bytes.
            Assert.Throws<ViperException>(() => _call.GetDataObject(handle));
        }

        [Fact]
        public void KeyPairSignsAndVerifies()
        {
            // The two names come back as handles: pair[0] is the public key used for Verify, and
            // pair[1] is the private key used for Sign.
            string[] pair = _call.GenerateKeyPair(AlgoUseCaseMechanisms.CKM_EC_KEY_PAIR_GEN, "public", "private");
            byte[] signature = _call.Sign(AlgoUseCaseMechanisms.CKM_ECDSA_SHA256, pair[1], _data);

            Assert.True(_call.Verify(AlgoUseCaseMechanisms.CKM_ECDSA_SHA256, pair[0], _data, signature));
            // Flipping one bit inside the signature must make Verify return false rather than
            // throw.
            signature[10] ^= 1;
            Assert.False(_call.Verify(AlgoUseCaseMechanisms.CKM_ECDSA_SHA256, pair[0], _data, signature));
        }

        [Fact]
        public void AesKeyEncryptsAndDecrypts()
        {
            string key = _call.GenerateKey(AlgoUseCaseMechanisms.CKM_AES_KEY_GEN, "secret")[0];
            // Encrypt and Decrypt use the same mechanism string, which carries a 16-byte all-zero
            // IV, so the round trip must restore the plaintext.
            string mechanism = _call.CreateMechanismAesOfb(new byte[16]);

            byte[] encrypted = _call.Encrypt(mechanism, key, _data);
            Assert.NotEqual(_data, encrypted);
            Assert.Equal(_data, _call.Decrypt(mechanism, key, encrypted));
        }

        [Fact]
        public void CertificateIsUpdatedMergedAndVerifiedOnTheHost()
        {
            using ECDsa issuerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var issuerRequest = new CertificateRequest("CN=Issuer", issuerKey, HashAlgorithmName.SHA256);
            // Marking the issuer as a CA lets the host chain the device certificate to it.
            issuerRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using X509Certificate2 issuer = issuerRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            using ECDsa templateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using X509Certificate2 template = new CertificateRequest("CN=Template, O=Northwind", templateKey, HashAlgorithmName.SHA256)
                .Create(issuer, DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1), new byte[] { 7 });
            string[] pair = _call.GenerateKeyPair(AlgoUseCaseMechanisms.CKM_EC_KEY_PAIR_GEN, "public", "private");
            // The public-key object holds SubjectPublicKeyInfo bytes, which is why the comparison
            // with ExportSubjectPublicKeyInfo below holds.
            byte[] devicePublicKey = _call.GetDataObject(pair[0]);

            // Only the common name is replaced. The template's other subject parts are kept, so
            // "Device 42" keeps O from the template.
            byte[] updated = _call.UpdateCertificate(template.RawData, issuer.RawData, issuerKey.ExportPkcs8PrivateKey(), devicePublicKey,
                "Device 42", new byte[] { 1, 2, 3 }, "", "", "", SignatureAlgo.SHA256_ECDSA);
            using X509Certificate2 device = X509CertificateLoader.LoadCertificate(updated);
            Assert.Equal("CN=Device 42, O=Northwind", device.Subject);
            Assert.Equal(devicePublicKey, device.PublicKey.ExportSubjectPublicKeyInfo());
            Assert.True(_call.VerifyCertificate(updated, issuerKey.ExportSubjectPublicKeyInfo()));

            // The dictionary overload takes the same inputs by key. Omitted optional arguments
            // leave the template's other subject parts in place.
            byte[] fromJson = _call.UpdateCertificate(new Dictionary<string, object>
            {
                [AlgoUpdateCertificateArgs.TEMPLATE_CERTIFICATE] = template.RawData,
                [AlgoUpdateCertificateArgs.SIGNING_CERTIFICATE] = issuer.RawData,
                [AlgoUpdateCertificateArgs.PRIVATE_KEY] = issuerKey.ExportPkcs8PrivateKey(),
                [AlgoUpdateCertificateArgs.PUBLIC_KEY] = devicePublicKey,
                [AlgoUpdateCertificateArgs.SUBJECT_COMMON_NAME] = "Device 43",
            });
            Assert.Equal("CN=Device 43, O=Northwind", X509CertificateLoader.LoadCertificate(fromJson).Subject);

            // A DER certificate is a SEQUENCE whose first element is the TBSCertificate, and
            // ReadEncodedValue returns it with its tag and length.
            byte[] tbs = new AsnReader(updated, AsnEncodingRules.DER).ReadSequence().ReadEncodedValue().ToArray();
            // Re-signing the TBS with the device's private key produces a certificate that
            // verifies under the device key and no longer under the issuer key.
            byte[] merged = _call.MergeCertificateSignature(tbs, _call.Sign(AlgoUseCaseMechanisms.CKM_ECDSA_SHA256, pair[1], tbs), SignatureAlgo.SHA256_ECDSA);
            Assert.True(_call.VerifyCertificate(merged, devicePublicKey));
            Assert.False(_call.VerifyCertificate(merged, issuerKey.ExportSubjectPublicKeyInfo()));
        }

        [Fact]
        public void MissingAnswerIsRefused()
        {
            // This BaseAlgo has no SentrixProcessData handler, so every kind of call below has
            // nothing to answer it.
            AlgoHsmCall unanswered = new BaseAlgo().HsmCall;
            Assert.Throws<ViperException>(() => unanswered.GetRandom(8));
            Assert.Throws<ViperException>(() => unanswered.VerifyCertificate(_data, _data));
            Assert.Throws<ViperException>(() => unanswered.GenerateKeyPair(AlgoUseCaseMechanisms.CKM_EC_KEY_PAIR_GEN, "public", "private"));
        }
    }
}
