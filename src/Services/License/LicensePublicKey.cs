using System.Security.Cryptography;

namespace Code.Services.License;

/// <summary>
/// Embedded RSA public key used to verify license signatures.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>
    /// Embedded RSA public key (Base64-encoded X.509 SubjectPublicKeyInfo DER — same as RSA.ExportSubjectPublicKeyInfo()).
    /// This is the only key that can verify license signatures; it is useless for signing without the private key.
    /// </summary>
    public const string PublicKeyBase64 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA8rrfHkty5wFFQCW15u9w78UFbxWWvHOwQvWjZp4avDt++gP5G2gDzVrGGACt/Aa/uAONg1B36Zinap5XwI2ZBqQGMiHqWD7JAtyh8W0/qxppe8YIitp2U9IAqiPCWzGUNXiX1rmjwM+Lvm2SG+hPon+fwAK3ikmNG9prTdZ4lmmv7LIuSsKLQ+2QuxVQnM2JBcSsleNux1pkdhYMgESe+9YiRRO5rD+a3jNfhYdtvDJf7tBZ5ynobTN6AqU1nA60jhmasr6WPBLZoNFmfgGUVf8N5LrTe7aSU4OrvHrG1n379NtQQ4tgwQeasELymkaGHJX/yZvllbulQr5bkzEexwIDAQAB";

    /// <summary>
    /// Create an RSA verification instance loaded with the public key.
    /// </summary>
    public static RSA CreateVerifier()
    {
        // Throws FormatException if the constant stops being valid Base64.
        var keyData = Convert.FromBase64String(PublicKeyBase64);
        // ImportSubjectPublicKeyInfo parses X.509 SubjectPublicKeyInfo DER — inverse of RSA.ExportSubjectPublicKeyInfo()
        var rsa = RSA.Create();
        // Throws CryptographicException if the decoded bytes are not a SubjectPublicKeyInfo
        // structure.
        rsa.ImportSubjectPublicKeyInfo(keyData, out _);
        // Each call creates a new RSA instance, and the caller must dispose it.
        return rsa;
    }
}
