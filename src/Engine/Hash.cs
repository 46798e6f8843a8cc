/*
 * Hashes text's UTF-8 bytes with SHA-256, returning lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;
namespace Torvelia.Engine;
public static class Hash
{
    /// <summary>
    /// Always 64 characters.
    /// </summary>
    public static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
