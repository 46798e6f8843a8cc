/*
 * Records describing a prompt by kind, key and label, with an optional initial value, a validation
 * string and selectable items.
 */
using System.Collections.Generic;

namespace Torvelia.Protocol;

public sealed record Prompt(
    string Kind,
    string Key,
    string Label,
    string? Initial = null,
    string? Validate = null,
    IReadOnlyList<PromptItem>? Items = null);

/// <summary>
/// Picked is nullable, so an item can leave its selection unset.
/// </summary>
public sealed record PromptItem(
    string Id,
    string Label,
    string? Detail = null,
    bool? Picked = null);
