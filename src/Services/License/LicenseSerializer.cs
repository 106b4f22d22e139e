/*
 * Turns a license string into a License model and checks its signature against the embedded public
 * key. The input is trimmed and split into exactly two Base64 parts. The payload bytes are decoded
 * as UTF-8 JSON with case-insensitive property names, and the RSA SHA-256 PKCS#1 signature is then
 * checked over those same bytes. Failures caught here come back as a null license, false, and a
 * message.
 */
namespace Code.Services.License;

/// <summary>
/// Handles deserializing and verifying license strings.
/// The license format is: Base64(JSON payload) + "." + Base64(RSA signature).
/// </summary>
public static class LicenseSerializer
{
    /// <summary>
    /// Deserialize a license string and verify its RSA signature.
    /// License format: "eyJ...BASE64_PAYLOAD....==.BASE64_SIGNATURE=="
    /// </summary>
    public static (Code.Models.License? license, bool valid, string error) DeserializeAndVerify(string licenseData)
    {
        if (string.IsNullOrWhiteSpace(licenseData))
            return (null, false, "License data is empty");

        // Splitting on every dot rejects input with extra dots, such as "a.b.c", which gives three
        // parts. Base64 never contains '.', so a well-formed value always splits into exactly two.
        var dotIndex = licenseData.Trim().Split('.');
        if (dotIndex.Length != 2)
            return (null, false, "Invalid license format: expected 'payload.signature'");

        var payloadBase64 = dotIndex[0];
        var signatureBase64 = dotIndex[1];

        byte[] payloadBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(payloadBase64);
        }
        catch (FormatException)
        {
            return (null, false, "Invalid license: payload is not valid Base64");
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return (null, false, "Invalid license: signature is not valid Base64");
        }

        // Deserialize the payload JSON
        Code.Models.License? license;
        try
        {
            var jsonString = System.Text.Encoding.UTF8.GetString(payloadBytes);
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            license = System.Text.Json.JsonSerializer.Deserialize<Code.Models.License>(jsonString, options);
            if (license == null)
                return (null, false, "Invalid license: deserialization returned null");
        }
        catch (System.Text.Json.JsonException ex)
        {
            return (null, false, $"Invalid license JSON: {ex.Message}");
        }

        // Verify RSA signature
        try
        {
            using var verifier = LicensePublicKey.CreateVerifier();
            // The signature covers the decoded payload bytes, not the Base64 text or a
            // re-serialized object, so the exact signed bytes must be kept.
            var valid = verifier.VerifyData(
                payloadBytes,
                signatureBytes,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);

            if (!valid)
                return (null, false, "Invalid license: signature verification failed");

            // An empty error string goes with success; callers test the valid flag and the
            // license, not the message.
            return (license, true, "");
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            return (null, false, $"Invalid license: cryptographic error: {ex.Message}");
        }
    }
}
