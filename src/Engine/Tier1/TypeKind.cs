namespace Torvelia.Engine.Tier1;

/// <summary>High-level kind for a type declaration.</summary>
public enum TypeKind
{
    Class,
    Interface,
    Struct,
    Record,
    /// <summary>
    /// Catch-all for any type declaration not covered by the kinds above.
    /// </summary>
    Other,
}
