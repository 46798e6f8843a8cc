/*
 * Two immutable records hold optional smell settings: a list of entries to disable and a set of
 * numeric limits, each nullable so an unset value stays distinct from any number.
 */
namespace Torvelia.Engine.Analysis;

public sealed record SmellSettings
{
    public IReadOnlyList<string>? Disable { get; init; }
    public SmellThresholds? Thresholds { get; init; }
}

public sealed record SmellThresholds
{
    public int? MethodLines { get; init; }
    public int? ParameterCount { get; init; }
    public int? CtorDependencies { get; init; }
    public int? NestingDepth { get; init; }
    public int? ClassMembers { get; init; }
    public int? ClassLines { get; init; }
    public int? FileLines { get; init; }
    public int? Complexity { get; init; }
}
