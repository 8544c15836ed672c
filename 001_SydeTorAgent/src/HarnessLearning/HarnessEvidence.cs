using System.Security.Cryptography;
using System.Text;

namespace SydeTor.HarnessLearning;

/// <summary>Digests that bind learning evidence to exactly what was measured.</summary>
public static class HarnessEvidence
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text.</summary>
    public static string Hash(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
}
