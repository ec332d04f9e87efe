using LandaRia;
using SPICryptoLib;

namespace StatusWebConfig
{
    /// <summary>
    /// Encryption of stored settings when the Status Web configuration's EncryptData is on: the
    /// same symmetric translation the program uses for the client secret.
    /// </summary>
    internal static class SPIBaseExtensions
    {
        public static string EncryptData(this SPIBase cSPI, string Value)
        {
            return SPICrypto.Symmetric.TranslateTo(Value, 2);
        }

        public static string DecryptData(this SPIBase cSPI, string Value)
        {
            return SPICrypto.Symmetric.TranslateFrom(Value, 2);
        }
    }
}
