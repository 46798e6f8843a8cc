namespace Torvelia.Protocol;

/// <summary>A range of character offsets in a file, End exclusive.</summary>
public sealed record Span(int Start, int End);
