using System;
using System.Security.Cryptography;

namespace SPICryptoLib
{
    public partial class SPICrypto
    {
        /// <summary>
        /// A symmetric cipher (AES or RC2) with its key and initialization vector. With
        /// UseDefaultInitializationVector the vector follows from the key, so holding the key is
        /// enough to decrypt; otherwise a random key and vector are made and the caller carries
        /// both. TranslateTo/TranslateFrom give the stored "*8" form of credentials and other
        /// short texts, one key per key type.
        /// </summary>
        public class Symmetric : IDisposable
        {
            public enum Provider
            {
                Aes = 0,
                AesManaged = 1,
                AES256 = 2,
                RC2 = 3
            }

            /// <summary>
            /// Key types of user ids and passwords; the same numbers as the int key types.
            /// </summary>
            public enum eKeyType
            {
                kUserId = 1,
                kPassword = 2
            }

            /// <summary>
            /// Key types of a root path's account (PerRestore) and password (HardCoded); the same
            /// numbers as the int key types.
            /// </summary>
            public enum enSymSource
            {
                PerRestore = 1,
                HardCoded = 2
            }

            private const string TranslatePrefix = "*8";
            // The product's own key is not in this source; its placeholder is used in its place.
            private const string TranslateKeyPlaceholder = "<ENCRYPTION_KEY>";
            private const int TranslateMacLength = 8;

            private SymmetricAlgorithm m_Crypto;
            private bool m_UseDefaultInitializationVector;

            public Symmetric(Provider SymProvider, bool UseDefaultInitializationVector)
            {
                if (SymProvider == Provider.RC2)
                    m_Crypto = RC2.Create();
                else if (SymProvider == Provider.AesManaged)
                    m_Crypto = new AesManaged();
                else
                    m_Crypto = Aes.Create();
                m_UseDefaultInitializationVector = UseDefaultInitializationVector;
                Key = new Data(m_Crypto.Key);
            }

            /// <summary>
            /// A key of a size the cipher takes is used as it is; any other is hashed to the
            /// cipher's key size.
            /// </summary>
            public Data Key
            {
                get { return new Data(m_Crypto.Key); }
                set
                {
                    byte[] KeyBytes = value.Bytes;
                    if (!m_Crypto.ValidKeySize(KeyBytes.Length * 8))
                        KeyBytes = HashTo(KeyBytes, m_Crypto.KeySize / 8);
                    m_Crypto.Key = KeyBytes;
                    if (m_UseDefaultInitializationVector)
                        m_Crypto.IV = HashTo(KeyBytes, m_Crypto.BlockSize / 8);
                }
            }

            public Data IntializationVector
            {
                get { return new Data(m_Crypto.IV); }
                set { m_Crypto.IV = value.Bytes; }
            }

            public Data Encrypt(Data ClearData)
            {
                using (ICryptoTransform Transform = m_Crypto.CreateEncryptor())
                    return new Data(Transform.TransformFinalBlock(ClearData.Bytes, 0, ClearData.Bytes.Length));
            }

            /// <summary>
            /// Throws a CryptographicException when the data was not encrypted with this key.
            /// </summary>
            public Data Decrypt(Data EncryptedData)
            {
                using (ICryptoTransform Transform = m_Crypto.CreateDecryptor())
                    return new Data(Transform.TransformFinalBlock(EncryptedData.Bytes, 0, EncryptedData.Bytes.Length));
            }

            public void Dispose()
            {
                m_Crypto.Dispose();
            }

            /// <summary>
            /// Text in its stored form: "*8" and hex of the random vector, the AES-256 cipher text
            /// and a check of both. Hex survives upper-casing. An empty text stays empty.
            /// </summary>
            public static string TranslateTo(string Text, int KeyType)
            {
                if (string.IsNullOrEmpty(Text))
                    return "";
                using (var Sym = new Symmetric(Provider.AES256, false))
                {
                    Sym.Key = new Data(TranslateKeyPlaceholder + KeyType);
                    byte[] Body = Join(Sym.m_Crypto.IV, Sym.Encrypt(new Data(Text)).Bytes);
                    return TranslatePrefix + BitConverter.ToString(Join(Body, TranslateMac(Sym.m_Crypto.Key, Body, Body.Length))).Replace("-", "");
                }
            }

            public static string TranslateTo(string Text, eKeyType KeyType)
            {
                return TranslateTo(Text, (int)KeyType);
            }

            public static string TranslateTo(string Text, SPIDecryptionType KeyType)
            {
                return TranslateTo(Text, (int)KeyType);
            }

            /// <summary>
            /// The text TranslateTo stored under the same key type. "" when the value is empty,
            /// "*3" (an empty value), not in the "*8" form, or stored under another key type.
            /// </summary>
            public static string TranslateFrom(string Text, int KeyType = 1)
            {
                if ((Text ?? "").Length == 0 || !Text.StartsWith(TranslatePrefix))
                    return "";
                try
                {
                    byte[] Sealed = new byte[(Text.Length - TranslatePrefix.Length) / 2];
                    for (int i = 0; i < Sealed.Length; i++)
                        Sealed[i] = Convert.ToByte(Text.Substring(TranslatePrefix.Length + i * 2, 2), 16);
                    using (var Sym = new Symmetric(Provider.AES256, false))
                    {
                        Sym.Key = new Data(TranslateKeyPlaceholder + KeyType);
                        int BodyLength = Sealed.Length - TranslateMacLength;
                        if (BodyLength < 32)
                            return "";
                        byte[] Mac = TranslateMac(Sym.m_Crypto.Key, Sealed, BodyLength);
                        for (int i = 0; i < TranslateMacLength; i++)
                            if (Mac[i] != Sealed[BodyLength + i])
                                return "";
                        Sym.m_Crypto.IV = Slice(Sealed, 0, 16);
                        return Sym.Decrypt(new Data(Slice(Sealed, 16, BodyLength - 16))).Text;
                    }
                }
                catch (FormatException)
                {
                    return "";
                }
            }

            public static string TranslateFrom(string Text, eKeyType KeyType)
            {
                return TranslateFrom(Text, (int)KeyType);
            }

            public static string TranslateFrom(string Text, enSymSource KeyType)
            {
                return TranslateFrom(Text, (int)KeyType);
            }

            /// <summary>
            /// Text encrypted with the given Provider and key, as Base64.
            /// </summary>
            public static string MELRADEX_Encrypt(string Text, int SymProvider, string Key)
            {
                using (var Sym = new Symmetric((Provider)SymProvider, true))
                {
                    Sym.Key = new Data(Key);
                    return Sym.Encrypt(new Data(Text)).ToBase64();
                }
            }

            /// <summary>
            /// The text MELRADEX_Encrypt encrypted with the same Provider and key; "" when it
            /// cannot be decrypted.
            /// </summary>
            public static string MELRADEX_Decrypt(string Text, int SymProvider, string Key)
            {
                try
                {
                    using (var Sym = new Symmetric((Provider)SymProvider, true))
                    {
                        Sym.Key = new Data(Key);
                        return Sym.Decrypt(new Data { Base64 = Text }).Text;
                    }
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
                {
                    return "";
                }
            }

            private static byte[] TranslateMac(byte[] Key, byte[] Body, int Length)
            {
                using (var Hmac = new HMACSHA256(HashTo(Key, 32)))
                    return Slice(Hmac.ComputeHash(Body, 0, Length), 0, TranslateMacLength);
            }

            private static byte[] HashTo(byte[] Bytes, int Length)
            {
                using (var Sha = SHA256.Create())
                    return Slice(Sha.ComputeHash(Bytes), 0, Length);
            }

            private static byte[] Join(byte[] First, byte[] Second)
            {
                byte[] Result = new byte[First.Length + Second.Length];
                Buffer.BlockCopy(First, 0, Result, 0, First.Length);
                Buffer.BlockCopy(Second, 0, Result, First.Length, Second.Length);
                return Result;
            }

            private static byte[] Slice(byte[] Bytes, int Offset, int Length)
            {
                byte[] Result = new byte[Length];
                Buffer.BlockCopy(Bytes, Offset, Result, 0, Length);
                return Result;
            }
        }
    }
}
