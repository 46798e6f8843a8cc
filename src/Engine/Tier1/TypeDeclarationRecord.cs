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

/// <summary>
/// The kind of type declaration.
/// </summary>
public enum TypeKind
{
    /// <summary>
    /// Class is the zero value, so a default TypeKind reads as Class.
    /// </summary>
    Class,
    Interface,
    Struct,
    Enum,
    Record
}
