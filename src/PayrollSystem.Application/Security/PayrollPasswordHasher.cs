/*
 * Hashes and checks passwords. New hashes use PBKDF2 with SHA-256 and a random 16-byte salt, and
 * are stored as one string of prefix, iteration count, salt and hash joined by '$'. Verify chooses
 * its path by that prefix: strings that have it are parsed and re-derived with their own iteration
 * count, and any other string is treated as an unsalted Base64 SHA-256 digest. NeedsUpgrade flags
 * the second kind, so a caller can rehash after a successful check.
 */
using System.Security.Cryptography;
using System.Text;

namespace PayrollSystem.Application.Security;

public static class PayrollPasswordHasher
{
    public const string DefaultTemporaryPassword = "Admin@123";

    private const string Prefix = "PBKDF2";
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public static string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = Pbkdf2(password, salt);
        // The layout is PBKDF2$100000$saltBase64$hashBase64; Base64 never contains '$', so
        // splitting on '$' later yields exactly four parts.
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(storedHash))
        {
            return false;
        }

        if (storedHash.StartsWith($"{Prefix}$", StringComparison.Ordinal))
        {
            return VerifyPbkdf2(password, storedHash);
        }

        return VerifyLegacySha256(password, storedHash);
    }

    /// <summary>
    /// Any string without the PBKDF2 prefix, including a legacy digest, counts as needing a rehash.
    /// </summary>
    public static bool NeedsUpgrade(string storedHash) =>
        !storedHash.StartsWith($"{Prefix}$", StringComparison.Ordinal);

    private static bool VerifyPbkdf2(string password, string storedHash)
    {
        var parts = storedHash.Split('$');
        if (parts.Length != 4)
        {
            return false;
        }

        // Because the count is read from the stored string, hashes made with a different count
        // still verify; zero and negative counts are rejected before derivation.
        if (!int.TryParse(parts[1], out var iterations) || iterations <= 0)
        {
            return false;
        }

        byte[] salt;
        byte[] expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        var actual = Pbkdf2(password, salt, iterations);
        // FixedTimeEquals returns false when the lengths differ, so a truncated stored hash fails
        // instead of throwing.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static bool VerifyLegacySha256(string password, string storedHash)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(password);
        var hash = Convert.ToBase64String(sha.ComputeHash(bytes));
        // Compares the Base64 text as UTF-8 bytes, so the stored string must match exactly,
        // including case and padding.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(hash),
            Encoding.UTF8.GetBytes(storedHash));
    }

    private static byte[] Pbkdf2(string password, byte[] salt, int iterations = Iterations)
    {
        using var derive = new Rfc2898DeriveBytes(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256);
        return derive.GetBytes(HashSize);
    }
}
