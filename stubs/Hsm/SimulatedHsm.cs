// Stand-in for the programmer host's HSM, answering the algorithms' calls through the host callback (SentriXCallback).
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;

namespace DataIO.Hsm
{
    /// <summary>
    /// Serves plugin "CryptokiCall" (random, objects, AES keys with AES-OFB mechanisms, EC P-256 key pairs, ECDSA)
    /// on objects kept by handle, and the host certificate calls, with .NET's crypto, X.509 and ASN.1 classes.
    /// Calls come as an XML-serialized object[] (JSON for "update-certificate"); unknown calls answer null.
    /// </summary>
    public class SimulatedHsm
    {
        private const int AesOfbMechanism = 8452;

        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(object[]));
        private int _nextHandle = 1;

        private class DataObject
        {
            public string Template;
            public byte[] Value;
        }

        private class AesOfb
        {
            public byte[] Iv;
        }

        /// <summary>
        /// The SentriXCallback handler.
        /// </summary>
        public byte[] ProvideChipData(int dutId, string pluginId, string operation, byte[] input)
        {
            try
            {
                switch (pluginId)
                {
                    case "CryptokiCall":
                        return Cryptoki(operation, Arguments(input));
                    case "update-certificate-call":
                        object[] a = Arguments(input);
                        return UpdateCertificate((byte[])a[0], (byte[])a[1], (byte[])a[2], (byte[])a[3], (string)a[4],
                            (byte[])a[5], (string)a[6], (string)a[7], (string)a[8], (string)a[9]);
                    case "update-certificate":
                        JsonElement json = JsonDocument.Parse(input).RootElement;
                        return UpdateCertificate(Bytes(json, "TemplateCertBytes"), Bytes(json, "SigningCertBytes"), Bytes(json, "PrivateKeyBytes"),
                            Bytes(json, "PublicKeyBytes"), Text(json, "SubjectCnString"), Bytes(json, "SerialNoBytes"), Text(json, "StartDateString"),
                            Text(json, "EndDateString"), Text(json, "SubjectAltNameString"), Text(json, "SignatureOidString"));
                    case "add-certificate-signature-call":
                        object[] m = Arguments(input);
                        return MergeSignature((byte[])m[0], (byte[])m[1], (string)m[2]);
                    case "verify-cert-signature-on-host":
                        object[] v = Arguments(input);
                        return BitConverter.GetBytes(VerifyCertificate((byte[])v[0], (byte[])v[1]));
                    default:
                        return null;
                }
            }
            catch (Exception e) when (e is CryptographicException || e is InvalidCastException || e is KeyNotFoundException || e is FormatException)
            {
                return null;
            }
        }

        #region Cryptoki

        private byte[] Cryptoki(string operation, object[] a)
        {
            switch (operation)
            {
                case "GenerateRandom":
                    return RandomNumberGenerator.GetBytes((int)a[0]);
                case "CreateObject":
                case "CreateObjectFromBinary":
                    return Handle(Add(new DataObject { Template = (string)a[0], Value = (byte[])a[1] }));
                case "GetObjectData":
                    object found = _objects[(string)a[0]];
                    return (found as DataObject)?.Value ?? (found as ECDsa)?.ExportSubjectPublicKeyInfo();
                case "DestroyObject":
                case "DeleteMechanism":
                    return _objects.Remove((string)a[0]) ? Array.Empty<byte>() : null;
                case "GenerateKey":
                    return Handle(Add(RandomNumberGenerator.GetBytes(32)));
                case "GenerateKeyPair":
                    ECDsa privateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    ECDsa publicKey = ECDsa.Create();
                    publicKey.ImportSubjectPublicKeyInfo(privateKey.ExportSubjectPublicKeyInfo(), out _);
                    using (var stream = new MemoryStream())
                    {
                        _serializer.Serialize(stream, new object[] { Add(publicKey), Add(privateKey) });
                        return stream.ToArray();
                    }
                case "Sign":
                    var signer = (ECDsa)_objects[(string)a[1]];
                    return (string)a[0] == "CKM_ECDSA" ? signer.SignHash((byte[])a[2]) : signer.SignData((byte[])a[2], Hash((string)a[0]));
                case "Verify":
                    var verifier = (ECDsa)_objects[(string)a[1]];
                    bool valid = (string)a[0] == "CKM_ECDSA"
                        ? verifier.VerifyHash((byte[])a[2], (byte[])a[3])
                        : verifier.VerifyData((byte[])a[2], (byte[])a[3], Hash((string)a[0]));
                    return BitConverter.GetBytes(valid);
                case "Encrypt":
                case "Decrypt":
                    return Ofb((byte[])_objects[(string)a[1]], ((AesOfb)_objects[(string)a[0]]).Iv, (byte[])a[2]);
                case "CreateMechanism":
                    return Handle(Add((int)a[0] == AesOfbMechanism ? new AesOfb { Iv = (byte[])a[1] } : a));
                default:
                    return null;
            }
        }

        private static HashAlgorithmName Hash(string mechanism)
        {
            return mechanism.Contains("SHA384") ? HashAlgorithmName.SHA384 : mechanism.Contains("SHA256") ? HashAlgorithmName.SHA256 : throw new FormatException(mechanism);
        }

        /// <summary>
        /// AES in output feedback mode: the same transformation encrypts and decrypts.
        /// </summary>
        private static byte[] Ofb(byte[] key, byte[] iv, byte[] data)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            byte[] stream = iv;
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (i % 16 == 0)
                {
                    stream = aes.EncryptEcb(stream, PaddingMode.None);
                }
                result[i] = (byte)(data[i] ^ stream[i % 16]);
            }
            return result;
        }

        #endregion

        #region Certificates

        /// <summary>
        /// Issues the template certificate again with the new values (empty ones keep the template's), signed by the signing
        /// certificate's PKCS#8 EC private key.
        /// </summary>
        private static byte[] UpdateCertificate(byte[] templateCert, byte[] signingCert, byte[] privateKey, byte[] publicKey, string subjectCn,
            byte[] serialNo, string startDate, string endDate, string subjectAltName, string signatureOid)
        {
            var template = X509CertificateLoader.LoadCertificate(templateCert);
            var issuer = X509CertificateLoader.LoadCertificate(signingCert);
            using ECDsa signingKey = ECDsa.Create();
            signingKey.ImportPkcs8PrivateKey(privateKey, out _);

            string subject = template.SubjectName.Name;
            if (!string.IsNullOrEmpty(subjectCn))
            {
                subject = string.Join(", ", subject.Split(", ").Select(part => part.StartsWith("CN=") ? "CN=" + subjectCn : part));
            }
            var request = new CertificateRequest(new X500DistinguishedName(subject),
                PublicKey.CreateFromSubjectPublicKeyInfo(publicKey ?? template.PublicKey.ExportSubjectPublicKeyInfo(), out _),
                signatureOid == "1.2.840.10045.4.3.3" ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256);
            foreach (X509Extension extension in template.Extensions.Where(e => e.Oid.Value != "2.5.29.17" || string.IsNullOrEmpty(subjectAltName)))
            {
                request.CertificateExtensions.Add(extension);
            }
            if (!string.IsNullOrEmpty(subjectAltName))
            {
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(subjectAltName);
                request.CertificateExtensions.Add(names.Build());
            }

            using X509Certificate2 issued = request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForECDsa(signingKey),
                string.IsNullOrEmpty(startDate) ? template.NotBefore : DateTimeOffset.Parse(startDate),
                string.IsNullOrEmpty(endDate) ? template.NotAfter : DateTimeOffset.Parse(endDate),
                serialNo ?? template.SerialNumberBytes.ToArray());
            return issued.RawData;
        }

        /// <summary>
        /// Builds the certificate from a to-be-signed certificate and its signature (raw r||s ECDSA signatures are DER-encoded).
        /// </summary>
        private static byte[] MergeSignature(byte[] tbsCertificate, byte[] signature, string signatureOid)
        {
            if (signature[0] != 0x30 || signature[1] + 2 != signature.Length)
            {
                var der = new AsnWriter(AsnEncodingRules.DER);
                using (der.PushSequence())
                {
                    der.WriteInteger(new BigInteger(signature.AsSpan(0, signature.Length / 2), isUnsigned: true, isBigEndian: true));
                    der.WriteInteger(new BigInteger(signature.AsSpan(signature.Length / 2), isUnsigned: true, isBigEndian: true));
                }
                signature = der.Encode();
            }
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteEncodedValue(tbsCertificate);
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(signatureOid);
                }
                writer.WriteBitString(signature);
            }
            return writer.Encode();
        }

        /// <summary>
        /// Checks a certificate's ECDSA signature with the signer's public key (SubjectPublicKeyInfo).
        /// </summary>
        private static bool VerifyCertificate(byte[] certificate, byte[] signerPublicKey)
        {
            AsnReader outer = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence();
            byte[] tbs = outer.ReadEncodedValue().ToArray();
            string oid = outer.ReadSequence().ReadObjectIdentifier();
            byte[] signature = outer.ReadBitString(out _);

            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(signerPublicKey, out _);
            return key.VerifyData(tbs, signature, oid == "1.2.840.10045.4.3.3" ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }

        #endregion

        #region Helpers

        private object[] Arguments(byte[] input)
        {
            using var stream = new MemoryStream(input);
            return (object[])_serializer.Deserialize(stream);
        }

        private string Add(object value)
        {
            string handle = (_nextHandle++).ToString();
            _objects[handle] = value;
            return handle;
        }

        private static byte[] Handle(string handle) => Encoding.ASCII.GetBytes(handle);

        private static byte[] Bytes(JsonElement json, string name)
        {
            return json.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetBytesFromBase64() : null;
        }

        private static string Text(JsonElement json, string name)
        {
            return json.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        #endregion
    }
}
