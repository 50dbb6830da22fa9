/*
 * Sends HSM operations through the owning BaseAlgo's InvokeProvideChipData, always addressed to
 * that object's DutId. Most methods pack their arguments by position into an object array,
 * XML-serialize it and send the bytes under a command name. "CryptokiCall" requests also carry a
 * sub-operation name. The dictionary overload of UpdateCertificate sends indented JSON instead.
 * Replies are returned raw, decoded as ASCII strings, read as a boolean from their first byte, or
 * (for GenerateKeyPair) XML-deserialized back into an object array. Several methods turn a null
 * reply into a ViperException with HSM_RET_OPER_ISSUE, while others pass null on or ignore the
 * reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ViperExceptions;

namespace AlgoBase
{
    /// <summary>
    /// Encapsulates API calls to HSM DLL
    /// </summary>
    public class AlgoHsmCall
    {
      
        /// <summary>
        /// Owning algorithm that supplies both the DutId and the transport method used by every
        /// call here. The constructor stores it without a null check, so a null reference only
        /// fails on the first call.
        /// </summary>
        private readonly BaseAlgo _ref;

        public AlgoHsmCall(BaseAlgo classRef)
        {
            _ref = classRef;
        }

        /// <summary>
        /// Update certificate. The front-end serialization and backend deserialization must be in matched ordering. 
        /// </summary>
        /// <param name="templateCertBytes">certificate template to be updated</param>
        /// <param name="signingCertByte">signing certificate for certificate to be updated</param>
        /// <param name="privateKeyBytes">private key for private key of the signing certificatge</param>
        /// <param name="updatedPublicKey">new public key to be updated to the template certificate</param>
        /// <param name="updatedSubjectCn">new Common Name to be updated to the template certificate</param>
        /// <param name="updatedSerialNo">new Serial Number to be updated to the template certificate</param>
        /// <param name="startDate">new Validity Start Date to be updated to the template certificate</param>
        /// <param name="endDate">new Validity End Date to be updated to the template certificate</param>
        /// <param name="subjectAltName">new SubjectAltName to be updated to the template certificate</param>
        /// <returns>serialized object</returns>
        public byte[] UpdateCertificate(byte[] templateCertBytes, byte[] signingCertByte, byte[] privateKeyBytes, byte[] updatedPublicKey, string updatedSubjectCn, byte[] updatedSerialNo,
            string startDate, string endDate, string subjectAltName, string signatureAlgo)
        {          
              // The receiver reads these by position, so index 0 is the template and index 9 the
              // signature algorithm; adding or reordering elements changes the wire format.
              object[] args = new object[]
              {                    
                templateCertBytes,
                signingCertByte,
                privateKeyBytes,
                updatedPublicKey,
                updatedSubjectCn,
                updatedSerialNo,
                startDate,
                endDate,
                subjectAltName,
                signatureAlgo
              };

            byte[] ret;
            // XmlSerializer over object[] tags each element with its runtime XML type, so byte
            // arrays travel as base64 and strings as text inside one array document.
            XmlSerializer serializer = new XmlSerializer(typeof(object[]));
            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // m.ToArray copies the written XML while the stream is still open. The reply is
                // returned unchecked, so callers may receive null.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "update-certificate-call",
                      "", m.ToArray());
            }

            return ret;            
        }

        /// <summary>
        /// Keyed variant: arguments are named by dictionary key rather than by position, and it
        /// uses the command "update-certificate" instead of "update-certificate-call".
        /// </summary>
        public byte[] UpdateCertificate( Dictionary<string, object> callArgs)
        {
            string jsonString = JsonConvert.SerializeObject(callArgs, Newtonsoft.Json.Formatting.Indented);
            // Json.NET writes byte[] values as base64 strings, so binary fields stay within ASCII
            // before this encoding step.
            byte[] bytesData = Encoding.ASCII.GetBytes(jsonString);

            byte[] ret = _ref.InvokeProvideChipData(_ref.DutId, "update-certificate",
                         "", bytesData);
            return ret;
        }

        public byte[] MergeCertificateSignature(byte[] certificate, byte[] signature, string signatureAlgo)
        {
            byte[] ret;
            // Positional contract for "add-certificate-signature-call": certificate, then
            // signature, then algorithm name.
            object[] args = new object[]
            {
                certificate,
                signature,
                signatureAlgo
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));
            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // Unlike the CryptokiCall wrappers below, this reply is not checked for null
                // before it is returned.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "add-certificate-signature-call",
                      "", m.ToArray());
            }

            return ret;
        }
        
        // pass single object to a call only
        public byte[] GetDataObject(String handle)
        {
            byte[] ret;
            // A one-element array, so the receiver still sees the same object[] document shape as
            // for multi-argument calls.
            object[] args = new object[]
            {
                handle,
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));
            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // The sub-operation string is "GetObjectData", which differs from this method's
                // name.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "GetObjectData", m.ToArray());
            }

            // Only null is rejected; an empty reply array is returned to the caller as is.
            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: GetDataObject() HSM returns a null to Algo ");
            }

            return ret;
        }

        public String CreateObject(String template, byte[] data)
        {
            byte[] ret;
            object[] args = new object[]
            {
                template,
                data
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // The reply bytes are decoded as ASCII text and returned as a string, with no
                // further parsing here.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "CreateObject", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: CreateObject() HSM returns a null to Algo ");
            }

            return Encoding.ASCII.GetString(ret);
        }

        public String CreateObjectFromBinary(String template, byte[] data)
        {
            byte[] ret;
            object[] args = new object[]
            {
                template,
                data
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // Same wire shape as CreateObject; only the sub-operation name differs.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "CreateObjectFromBinary", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: CreateObjectFromBinary() HSM returns a null to Algo ");
            }

            return Encoding.ASCII.GetString(ret);
        }

        public void DestroyDataObject(String handle)
        {

            object[] args = new object[]
            {
                handle,
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // The reply is discarded, so a null reply goes unreported here.
                _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "DestroyObject", m.ToArray());
            }
         
        }

        public byte[] GetRandom(int length)
        {

            byte[] ret;
            // length is boxed as an int and serialized with an integer type tag. No range check is
            // made, so zero or a negative value is sent as given.
            object[] args = new object[]
            {
                length,
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "GenerateRandom", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: GetRandom() HSM returns a null to Algo ");
            }

            return ret;
        }

        public bool Verify(string mechanism, string handle, byte[] data, byte[] signature)
        {
            byte[] ret;

            object[] args = new object[]
            {
                  mechanism,
                  handle,
                  data,
                  signature
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // Arguments travel in the order mechanism, handle, data, signature.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "Verify", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: Verify() HSM returns a null to Algo ");
            }

            // BitConverter.ToBoolean looks only at ret[0]: 0x00 gives false and any other value,
            // such as 0x01 or 0xFF, gives true. An empty reply throws instead.
            return BitConverter.ToBoolean(ret,0);
        }

        public bool VerifyCertificate(byte[] cert, byte[] signPubKey)
        {
            byte[] ret;         

            object[] args = new object[]
            {
                  cert,
                  signPubKey
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                // Sent under the "verify-cert-signature-on-host" command with an empty
                // sub-operation, not through CryptokiCall.
                ret = _ref.InvokeProvideChipData(_ref.DutId, "verify-cert-signature-on-host",
                      "", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: VerifyCertificate() HSM returns a null to Algo ");
            }

            // Prints the status byte as two hex digits; for example 1 is shown as 0x01. Indexing
            // ret[0] here throws on an empty reply before the conversion below runs.
            Console.WriteLine("Status from API - verify Certificate: 0x{0:X2}", ret[0]);

            return BitConverter.ToBoolean(ret, 0);
        }

        public string[] GenerateKey(string mechanism, string secretTemplate)
        {
            var args = new object[]
            {
                mechanism,
                secretTemplate
            };

            var serializer = new XmlSerializer(typeof(object[]));
            // The result always has one slot. A null reply leaves output[0] null instead of
            // throwing, unlike GenerateKeyPair.
            var output = new string[1];

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                var ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                    "GenerateKey", m.ToArray());

                if (ret != null)
                {
                    output[0] = Encoding.ASCII.GetString(ret);
                }
            }

            return output;
        }

        public string[] GenerateKeyPair(string mechanism, string publicTemplate, string privateTemplate)
        {
            object[] args = new object[]
            {
                  mechanism,
                  publicTemplate,
                  privateTemplate
            };

            byte[] ret;

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      "GenerateKeyPair", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: GenerateKeyPair() HSM returns a null to Algo ");
            }

            // Holds two strings taken from positions 0 and 1 of the reply.
            string[] tmp = new string[2];

            using (MemoryStream m = new MemoryStream(ret))
            {

                // The reply must be an object[] XML document in the same format as the request.
                // Because of 'as', any other root type leaves both entries of tmp null.
                object[] o = serializer.Deserialize(m) as object[];
                if (o != null)
                {
                    // A non-string element throws InvalidCastException, and a reply with fewer
                    // than two elements throws IndexOutOfRangeException.
                    tmp[0] = (string)o[0];
                    tmp[1] = (string)o[1];
                }
            }

            return tmp;
        }

        public byte[] Sign(string mechanism, string handle, byte[] data)
        {
            // Sign, Encrypt and Decrypt differ only in the operation string, which becomes the
            // CryptokiCall sub-operation.
            return HsmOperation(mechanism, handle, data, "Sign");
        }

        public byte[] Encrypt(string mechanism, string handle, byte[] data)
        {
            return HsmOperation(mechanism, handle, data, "Encrypt");
        }

        public byte[] Decrypt(string mechanism, string handle, byte[] data)
        {
            return HsmOperation(mechanism, handle, data, "Decrypt");
        }

        /// <summary>
        /// Shared body for the three data operations; the reply is returned without a null check.
        /// </summary>
        private byte[] HsmOperation(string mechanism, string handle, byte[] data, string operation)
        {
            byte[] ret;

            object[] args = new object[]
            {
                mechanism,
                handle,
                data
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                      operation, m.ToArray());
            }

            return ret;
        }

        // 8452 -> CKM_AES_OFB
        // 4176 -> CKM_ECDH1_DERIVE
        private string CreateMechanism(object[] args)
        {
            // Shared sender for the mechanism builders: args[0] holds the mechanism code and any
            // parameters follow it. The ASCII-decoded reply string is returned.
            byte[] ret;

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);

                ret = _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                    "CreateMechanism", m.ToArray());
            }

            if (ret == null)
            {
                throw new ViperException(ErrorCodes.HSM_RET_OPER_ISSUE, "HSM Call: CreateMechanism() HSM returns a null to Algo ");
            }

            return Encoding.ASCII.GetString(ret);
        }

        public String CreateMechanismAesOfb(Byte[] data)
        {
            // The code goes first as a boxed int, with data as the only parameter after it.
            object[] args = new object[]
            {
                8452,
                data
            };

            return this.CreateMechanism(args);
        }
        
        public String CreateMechanismEcdh1Derive(ulong kdf, Byte[] sharedData, Byte[] publicData)
        {
            // kdf is a ulong, so it is serialized with an unsigned long type tag, while the
            // mechanism code in slot 0 stays an int.
            object[] args = new object[]
            {
                4176,
                kdf,
                sharedData,
                publicData
            };

            return this.CreateMechanism(args);
        }
        
        public void DeleteMechanism(String handle)
        {
            object[] args = new object[]
            {
                handle,
            };

            XmlSerializer serializer = new XmlSerializer(typeof(object[]));

            using (MemoryStream m = new MemoryStream())
            {
                serializer.Serialize(m, args);
                // As in DestroyDataObject, the reply is not read, so a null or failure byte from
                // the HSM goes unnoticed here.
                _ref.InvokeProvideChipData(_ref.DutId, "CryptokiCall",
                    "DeleteMechanism", m.ToArray());
            }
        }
    }
}
