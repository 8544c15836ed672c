using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Delivery;

/// <summary>The hash that binds a pending plan, its body and a worker's policy to the exact text seen.</summary>
public static class AgentPendingPlanResumeExpectation
{
    /// <summary>Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.</summary>
    public static string HashText(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
}
