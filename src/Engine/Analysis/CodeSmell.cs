using Torvelia.Protocol;

namespace Torvelia.Engine.Analysis;

/// <summary>
/// One finding; ActionId stays null when no suggested change is given.
/// </summary>
public sealed record CodeSmell(
    string Id,
    string Title,
    string Detail,
    Span Span,
    string Severity,
    string? ActionId = null);
