/*
 * Builds a plan that inserts ".ConfigureAwait(false)" after the operand of each eligible await in
 * one C# file, working on syntax alone. Execute runs ordered checks and stops at the first that
 * fails: the file must parse, must not import a listed UI namespace, and must have at least one
 * eligible await. It then splices the inserts into the text and compares the result with a Roslyn
 * node replacement, refusing if they differ. Refuse returns the checks recorded so far with no
 * edits, so the failing check is always the last one.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

/// <summary>
/// Adds <c>ConfigureAwait(false)</c> to every awaited call in library code.
///
/// <para>Deliberately refused in UI framework files — there <c>ConfigureAwait(false)</c> escapes
/// the SynchronizationContext and pushes work onto thread-pool threads, which breaks things.</para>
/// </summary>
public static class NormalizeConfigureAwait
{
    /// <summary>
    /// Shared by successful plans and refusals, so a client can match a refusal to this
    /// refactoring.
    /// </summary>
    public const string Id = "cs.normalizeConfigureAwait";

    /// <summary>
    /// Compared as ordinal prefixes of each using's name.
    /// </summary>
    private static readonly string[] UiFrameworkMarkers =
    {
        "Microsoft.AspNetCore.Components", "System.Windows", "System.Windows.Forms", "Microsoft.Maui", "Avalonia",
    };

    public static RefactorPlan Execute(string uri, string text, int version, CsharpConventions config)
    {
        var preconditions = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        // The version and content hash tie the plan to this exact text, so edits computed from its
        // offsets can be checked against the file before they are applied.
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = (CompilationUnitSyntax)tree.GetRoot();
        // Only error-severity diagnostics fail this check; warnings still count as parsed.
        var parsed = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        preconditions.Add(new PreconditionResult(
            "noSyntaxErrors",
            "The file parses without syntax errors",
            parsed,
            parsed ? null : "The file has syntax errors, so every offset here would be a guess. Fix them first."));
        if (!parsed) return Refuse(uri, preconditions, warnings, snapshot);

        // Matching is by prefix with ordinal comparison, so "System.Windows" also covers
        // "System.Windows.Forms" and any sub-namespace. Only usings in this file, at its top or
        // inside its namespaces, are checked, so global usings elsewhere are not seen.
        var uiUsing = root.Usings.Concat(root.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>().SelectMany(n => n.Usings))
            .Select(u => u.Name?.ToString())
            .FirstOrDefault(n => n != null && UiFrameworkMarkers.Any(m => n.StartsWith(m, StringComparison.Ordinal)));

        preconditions.Add(new PreconditionResult(
            "notAUiComponent",
            "The file is not part of a UI framework with a SynchronizationContext",
            uiUsing is null,
            uiUsing is null ? null :
            $"This file imports {uiUsing}. ConfigureAwait(false) deliberately escapes the synchronization "
            + "context, which is what keeps UI and renderer work on the right thread — doing it wholesale here would break that."));

        if (uiUsing is not null) return Refuse(uri, preconditions, warnings, snapshot);

        // DescendantNodes walks in document order, outer await before any await nested in its
        // operand, so ops and Reveal follow source order.
        var awaits = root.DescendantNodes().OfType<AwaitExpressionSyntax>()
            .Where(a => NeedsConfigureAwait(a, out _))
            .ToList();
        // Counts every await that failed NeedsConfigureAwait, for example one whose operand is
        // parenthesized or already contains ConfigureAwait.
        var skipped = root.DescendantNodes().OfType<AwaitExpressionSyntax>().Count() - awaits.Count;

        preconditions.Add(new PreconditionResult(
            "hasWork",
            "At least one await is missing ConfigureAwait(false)",
            awaits.Count > 0,
            awaits.Count > 0 ? null
            : skipped > 0
                ? "Every await here either already has ConfigureAwait or cannot take one."
                : "There are no awaits in this file."));
        if (awaits.Count == 0) return Refuse(uri, preconditions, warnings, snapshot);

        // Each op is a zero-width insert at the end of the operand's Span, which excludes trivia,
        // so the text lands directly after the expression and before any trailing space or
        // comment.
        var ops = awaits.Select(a => new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Protocol.Span(a.Expression.Span.End, a.Expression.Span.End),
            Text = ".ConfigureAwait(false)",
            Reason = $"await {Shorten(a.Expression.ToString())}",
        }).ToList();

        var newText = ApplyOps(text, ops);
        // The rewritten node carries the edits of awaits nested in its operand.
        var expected = root.ReplaceNodes(awaits, (_, rewritten) =>
            rewritten.WithExpression(SyntaxFactory.ParseExpression($"{rewritten.Expression}.ConfigureAwait(false)", consumeFullText: true)))
            .ToFullString();
        var faithful = string.Equals(newText, expected, StringComparison.Ordinal);
        preconditions.Add(new PreconditionResult(
            "spliceMatchesSyntaxReplacement",
            "The computed edits reproduce a real syntax-node replacement exactly",
            faithful,
            faithful ? null : "Internal error: the computed edits do not reproduce the intended result. Nothing was changed."));
        if (!faithful) return Refuse(uri, preconditions, warnings, snapshot);

        if (skipped > 0)
            warnings.Add(new PlanWarning($"{skipped} await expression(s) were left alone: they already have ConfigureAwait, or are "
                                        + "`await foreach` / `await using` / `Task.Yield()`, which need a different API."));
        warnings.Add(new PlanWarning(
            "Awaited types were not resolved — this tier is syntax-only. A custom awaitable without a "
            + "ConfigureAwait method will fail to compile, immediately and visibly, rather than misbehave at run time."));

        // Reaching this point always adds the syntax-only warning, so a plan with edits is always
        // available with warnings rather than plainly available.
        return new RefactorPlan(
            Id,
            $"Add ConfigureAwait(false) to {ops.Count} await{(ops.Count == 1 ? string.Empty : "s")}",
            Availability: "availableWithWarnings",
            Tier: 0,
            Scope: "sameFile",
            Preconditions: preconditions,
            Ops: ops,
            Warnings: warnings,
            Snapshots: [snapshot],
            PredictedChangedLines: ops.Count,
            Reveal: [new EditLocation(uri, ops[0].Span)]);
    }

    /// <summary>Descending offset order so an earlier insertion never moves a later one.</summary>
    private static string ApplyOps(string text, IReadOnlyList<EditOp> ops)
    {
        // Nested awaits show the need for this order: in "await F(await G())" the inner insert
        // sits before the outer one, and applying the outer first leaves the inner offset
        // unchanged.
        foreach (var op in ops.OrderByDescending(o => o.Span.Start))
            text = text[..op.Span.Start] + op.Text + text[op.Span.End..];
        return text;
    }

    private static bool NeedsConfigureAwait(AwaitExpressionSyntax await, out string reason)
    {
        reason = string.Empty;
        var expr = await.Expression;
        var rendered = expr.ToString();
        // This is a text search over the whole operand, so ConfigureAwait inside an argument also
        // makes the await count as configured.
        if (rendered.Contains(".ConfigureAwait(", StringComparison.Ordinal))
        { reason = "already configured"; return false; }
        if (rendered.Contains("Task.Yield()", StringComparison.Ordinal))
        { reason = "YieldAwaitable has no ConfigureAwait"; return false; }
        // Any other operand shape, such as a parenthesized, cast or conditional-access expression,
        // is skipped rather than rewritten.
        return expr is InvocationExpressionSyntax or MemberAccessExpressionSyntax
            or IdentifierNameSyntax or ElementAccessExpressionSyntax;
    }

    /// <summary>Shortens an expression to something readable in a reason string.</summary>
    private static string Shorten(string expression)
    {
        // Line breaks become spaces so a multi-line operand reads as one line.
        var flat = expression.Replace("\r\n", " ").Replace("\n", " ").Trim();
        // A 60-character operand becomes its first 45 characters plus "...", 48 in all; anything
        // up to 48 characters is kept whole.
        return flat.Length <= 48 ? flat : $"{flat[..45]}...";
    }

    private static RefactorPlan Refuse(
        string uri,
        List<PreconditionResult> preconditions,
        List<PlanWarning> warnings,
        FileSnapshot snapshot) =>
        new(Id, "Normalize ConfigureAwait", Availability: "unavailable", Tier: 0, Scope: "sameFile",
            Preconditions: preconditions, Ops: [], Warnings: warnings, Snapshots: [snapshot]);
}
