/*
 * Checks that symmetric translation only reverses under its own key type, that RSA decryption only
 * works with the matching private key, and that an XML signature only verifies unchanged and with
 * the matching public key.
 */
using System.Security.Cryptography;
using SPICryptoLib;
using Xunit;

public class SPICryptoTests
{
    [Fact]
    public void TranslateRoundTripsOnlyUnderItsKeyType()
    {
        string Stored = SPICrypto.Symmetric.TranslateTo("Admins|Ops", 1);
        // A translated value begins with an asterisk.
        Assert.StartsWith("*", Stored);
        // Group lists are upper-cased before they are translated back.
        Assert.Equal("Admins|Ops", SPICrypto.Symmetric.TranslateFrom(Stored.ToUpperInvariant(), SPICrypto.Symmetric.eKeyType.kUserId));
        // The wrong key type yields an empty string rather than an exception, and so does the
        // short malformed input below.
        Assert.Equal("", SPICrypto.Symmetric.TranslateFrom(Stored, 2));
        Assert.Equal("", SPICrypto.Symmetric.TranslateFrom("*3"));
    }

    [Fact]
    public void AsymmetricAndSigningHoldOnlyForTheMatchingKey()
    {
        string Private, Public, OtherPrivate;
        // Two separate 1024-bit key pairs are made: one exported with and without its private
        // part, the other only to decrypt with the wrong key.
        using (var Rsa = new RSACryptoServiceProvider(1024))
        {
            Private = Rsa.ToXmlString(true);
            Public = Rsa.ToXmlString(false);
        }
        using (var Rsa = new RSACryptoServiceProvider(1024))
            OtherPrivate = Rsa.ToXmlString(true);

        using (var Asym = new SPICrypto.Asymmetric())
        {
            var Encrypted = Asym.Encrypt(new SPICrypto.Data { Text = "secret" }, Public);
            Assert.Equal("secret", Asym.Decrypt(Encrypted, Private).Text);
            // The other pair's private key cannot decrypt, and this surfaces as a
            // CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => Asym.Decrypt(Encrypted, OtherPrivate));
        }

        var Signer = new SPICrypto.Signing();
        string Signed = Signer.SignXmlDocument("<Lic><Days>30</Days></Lic>", Private);
        Assert.True(Signer.VerifyXMLSignature(Signed, Public));
        // Editing the signed content breaks verification, and an empty public key returns false
        // rather than throwing.
        Assert.False(Signer.VerifyXMLSignature(Signed.Replace(">30<", ">90<"), Public));
        Assert.False(Signer.VerifyXMLSignature(Signed, ""));
    }
}
