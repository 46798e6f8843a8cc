using System.Text.Json.Serialization;
namespace Torvelia.Protocol;
/// <summary>A concrete, precondition-checked edit that a client applies.</summary>
public sealed record RefactorPlan(
    string OfferId,
    string Label,
    string Availability,
    int Tier,
    string Scope,
    IReadOnlyList<PreconditionResult> Preconditions,
    IReadOnlyList<EditOp> Ops,
    IReadOnlyList<PlanWarning> Warnings,
    IReadOnlyList<FileSnapshot> Snapshots,
    int? PredictedChangedLines = null,
    IReadOnlyList<EditLocation>? Reveal = null);
