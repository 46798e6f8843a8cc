using System.Collections.Generic;

namespace Torvelia.Engine.Tier1;

/// <summary>
/// A single type declaration extracted from parsed C# syntax trees.
/// </summary>
public sealed record TypeDeclarationRecord(
    string Name,
    string Namespace,
    string FilePath,
    TypeKind Kind,
    IReadOnlyList<string> BaseTypes);
