/*
 * Immutable result of one precondition check, with a pass flag, optional reason and location.
 */
namespace Torvelia.Protocol;

public sealed record PreconditionResult(
    string Id,
    string Label,
    bool Passed,
    string? Reason = null,
    EditLocation? At = null);
