/*
 * Plain data shapes for planned edits: a location pairs a URI with a span, a warning may list
 * locations, and each edit operation needs an op name and a reason.
 */
using System.Collections.Generic;

namespace Torvelia.Protocol;

public sealed record EditLocation(string Uri, Span Span);

public sealed record PlanWarning(
    string Message,
    IReadOnlyList<EditLocation>? At = null);

public sealed class EditOp
{
    /// <summary>
    /// Op is a free string, so nothing here ties it to particular optional fields.
    /// </summary>
    public required string Op { get; init; }

    public string? Uri { get; init; }

    public Span? Span { get; init; }

    public string? Text { get; init; }

    public string? Encoding { get; init; }

    public string? Eol { get; init; }

    public string? From { get; init; }

    public string? To { get; init; }

    public string? SnippetBody { get; init; }

    public required string Reason { get; init; }
}
