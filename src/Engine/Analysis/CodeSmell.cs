using Torvelia.Protocol;

namespace Torvelia.Engine.Analysis;

/// <summary>
/// One finding; Fix stays null when no suggested change is given.
/// </summary>
public sealed record CodeSmell(
    string Id,
    string Title,
    string Message,
    Span Span,
    string Severity,
    string? Fix = null);
