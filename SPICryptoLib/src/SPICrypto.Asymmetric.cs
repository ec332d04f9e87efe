using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SPICryptoLib
{
    public partial class SPICrypto
    {
        /// <summary>
        /// RSA encryption (OAEP padding) with keys in RSA XML form: a public key to encrypt, the
        /// private key to decrypt. A wrong private key throws a CryptographicException.
        /// </summary>
        public class Asymmetric : IDisposable
        {
            private RSACryptoServiceProvider m_Rsa = new RSACryptoServiceProvider();

            public void SetKeyFromXML(string KeyXml)
            {
                m_Rsa.FromXmlString(KeyXml);
            }

            /// <summary>
            /// Encrypts with the key set by SetKeyFromXML.
            /// </summary>
            public Data Encrypt(Data ClearData)
            {
                return new Data(m_Rsa.Encrypt(ClearData.Bytes, true));
            }

            public Data Encrypt(Data ClearData, string PublicKeyXml)
            {
                SetKeyFromXML(PublicKeyXml);
                return Encrypt(ClearData);
            }

            public Data Decrypt(Data EncryptedData, string PrivateKeyXml)
            {
                SetKeyFromXML(PrivateKeyXml);
                return new Data(m_Rsa.Decrypt(EncryptedData.Bytes, true));
            }

            public void Dispose()
            {
                m_Rsa.Dispose();
            }
        }

        /// <summary>
        /// Enveloped XML signatures (RSA-SHA256) over a whole XML document, keys in RSA XML form.
        /// </summary>
        public class Signing
        {
            /// <summary>
            /// The document with its Signature element appended to the root element.
            /// </summary>
            public string SignXmlDocument(string Xml, string PrivateKeyXml)
            {
                var Doc = new XmlDocument { PreserveWhitespace = true };
                Doc.LoadXml(Xml);
                using (var Rsa = new RSACryptoServiceProvider())
                {
                    Rsa.FromXmlString(PrivateKeyXml);
                    var Signed = new SignedXml(Doc) { SigningKey = Rsa };
                    Signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                    var DocReference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
                    DocReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    Signed.AddReference(DocReference);
                    Signed.ComputeSignature();
                    Doc.DocumentElement.AppendChild(Doc.ImportNode(Signed.GetXml(), true));
                }
                return Doc.OuterXml;
            }

            /// <summary>
            /// True only when the document carries one signature and it verifies with the public
            /// key; an empty or invalid key or document gives false.
            /// </summary>
            public bool VerifyXMLSignature(string Xml, string PublicKeyXml)
            {
                try
                {
                    var Doc = new XmlDocument { PreserveWhitespace = true };
                    Doc.LoadXml(Xml);
                    XmlNodeList Signatures = Doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                    if (Signatures.Count != 1)
                        return false;
                    using (var Rsa = new RSACryptoServiceProvider())
                    {
                        Rsa.FromXmlString(PublicKeyXml);
                        var Signed = new SignedXml(Doc);
                        Signed.LoadXml((XmlElement)Signatures[0]);
                        return Signed.CheckSignature(Rsa);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
