/*
 * Immutable record pairing a file URI with a version number and content hash string.
 */
namespace Torvelia.Protocol;

public sealed record FileSnapshot(string Uri, int Version, string ContentSha256);
