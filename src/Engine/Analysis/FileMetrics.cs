namespace Torvelia.Engine.Analysis;

using System.Collections.Generic;
using Torvelia.Protocol;

/// <summary>Per-function metrics.</summary>
public sealed record FunctionMetric(string Name, string Container, Span Span, int Line, int Character,
    int EndLine, int Cyclomatic, int Lines, int Parameters);

/// <summary>Whole-file metrics.</summary>
public sealed record FileMetrics(int Lines, int FunctionCount, int MaxCyclomatic, double AvgCyclomatic,
    IReadOnlyList<FunctionMetric> Functions);
