using System.Security.Cryptography;

namespace EndpointPilot;

/// <summary>
/// Salted PBKDF2-SHA256 hashes for the app and unattended passwords, kept as one self-describing
/// string: "pbkdf2-sha256$iterations$salt$hash" (salt and hash in Base64).
/// </summary>
internal static class AppPasswordProtection
{
    private const string Algorithm = "pbkdf2-sha256";
    private const int Iterations = 100_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static string CreateHash(string password)
    {
        byte[] salt = new byte[SaltBytes];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        byte[] hash = Derive(password, salt, Iterations);
        return $"{Algorithm}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>False for an empty password or hash, or a hash in another form.</summary>
    public static bool Verify(string? password, string? hash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash)) return false;
        string[] parts = hash!.Split('$');
        if (parts.Length != 4 || parts[0] != Algorithm || !int.TryParse(parts[1], out int iterations) || iterations <= 0)
            return false;
        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            byte[] actual = Derive(password!, salt, iterations);
            // Constant-time comparison: every byte is looked at whatever the first difference.
            int difference = expected.Length ^ actual.Length;
            for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++)
                difference |= expected[i] ^ actual[i];
            return difference == 0;
        }
        catch (FormatException) { return false; }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(HashBytes);
    }
}
