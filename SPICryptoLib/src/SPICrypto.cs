using System;
using System.Text;
using LandaRia;

namespace SPICryptoLib
{
    /// <summary>
    /// The product's encryption: Symmetric (keyed ciphers and the TranslateTo/TranslateFrom
    /// forms of stored credentials), Asymmetric (RSA with XML keys), Signing (signed XML) and
    /// Data, the bytes they work on. The work is done by System.Security.Cryptography.
    /// </summary>
    public partial class SPICrypto
    {
        private SPIBase m_cSPI;

        public SPICrypto(SPIBase clsSPI)
        {
            m_cSPI = clsSPI;
        }

        /// <summary>
        /// How a value was encrypted. Group lists encrypted for the directory are stored under
        /// key type 0.
        /// </summary>
        public enum SPIDecryptionType
        {
            EncryptedByFenberoV1AdPasswords = 0
        }

        /// <summary>
        /// Hash providers a file copy can use; the value is reported in the copy statistics.
        /// </summary>
        public static class Hash
        {
            public enum Provider
            {
                MicrosoftCryptoAPIProviderHash = 0,
                FIPS180 = 1,
                NetFramework = 2,
                CloudAgent = 3,
                MD5 = 4,
                SHA1 = 5,
                SHA256 = 6
            }
        }

        /// <summary>
        /// Bytes to encrypt, decrypt or sign, set and read as bytes, UTF-8 text or Base64.
        /// </summary>
        public class Data
        {
            public Data()
            {
                Bytes = new byte[0];
            }

            public Data(byte[] Bytes)
            {
                this.Bytes = Bytes ?? new byte[0];
            }

            public Data(string Text)
            {
                this.Text = Text;
            }

            public byte[] Bytes { get; set; }

            public string Text
            {
                get { return Encoding.UTF8.GetString(Bytes); }
                set { Bytes = Encoding.UTF8.GetBytes(value ?? ""); }
            }

            public string Base64
            {
                get { return Convert.ToBase64String(Bytes); }
                set { Bytes = Convert.FromBase64String(value ?? ""); }
            }

            public string ToBase64()
            {
                return Base64;
            }

            /// <summary>
            /// Zeroes the bytes so no clear text stays in memory.
            /// </summary>
            public void Clear()
            {
                Array.Clear(Bytes, 0, Bytes.Length);
                Bytes = new byte[0];
            }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
