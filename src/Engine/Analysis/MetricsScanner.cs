using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Protocol;

namespace Torvelia.Engine.Analysis;

/// <summary>
/// Per-function and per-file structural metrics from a (possibly-damaged) tree. Works on a
/// syntax tree directly — it needs no compilation — so metrics stay available for a file whose
/// compilation fails. <see cref="Compute(string)"/> is total: unparseable text yields zeroed
/// function metrics with only the line count, not an exception.
/// </summary>
/// <remarks>
/// Scope: members with a body — methods, constructors, local functions, accessors — plus
/// expression-bodied properties, with expression-bodied members counted over their expression.
/// Lambdas are not measured. Cyclomatic complexity is 1 + decision points
/// (<c>if</c>, ternary, each <c>case</c> label, each switch arm, loops, <c>catch</c>,
/// <c>&amp;&amp;</c>, <c>||</c>, <c>??</c>); nested <em>local</em> functions are counted in
/// their own right, not in their enclosing function's score.
/// </remarks>
public static class MetricsScanner
{
    /// <summary>Functions reported per file, highest complexity first; the rest are omitted.</summary>
    public const int MaxFunctionsReported = 20;

    /// <summary>Compute metrics from source text; unparseable (or empty) text is total, not fatal, and reports only the line count.</summary>
    public static FileMetrics Compute(string text)
    {
        var tree = CSharpSyntaxTree.ParseText(text);
        // Empty text reports 0 lines, not the single empty line the parsed text would contain.
        var lines = text.Length == 0 ? 0 : tree.GetText().Lines.Count;
        // Any error diagnostic, even one a partial walk could survive, makes the file report zero
        // functions and only its line count.
        var unusable = tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        return unusable
            ? new FileMetrics(lines, 0, 0, 0, Array.Empty<FunctionMetric>())
            : Compute(tree.GetRoot(), lines);
    }

    /// <summary>Compute metrics from an already-parsed tree; needs no compilation, so it works on damaged files.</summary>
    public static FileMetrics Compute(SyntaxNode root) =>
        Compute(root, root.FullSpan.Length == 0 ? 0 : root.SyntaxTree.GetText().Lines.Count);

    private static FileMetrics Compute(SyntaxNode root, int lines)
    {
        var functions = new List<FunctionMetric>();
        foreach (var node in root.DescendantNodes())
        {
            switch (node)
            {
                case MethodDeclarationSyntax m when BodyOf(m.Body, m.ExpressionBody) is { } body:
                    functions.Add(Measure(m.Identifier, m, body, m.ParameterList.Parameters.Count));
                    break;
                case ConstructorDeclarationSyntax c when BodyOf(c.Body, c.ExpressionBody) is { } body:
                    functions.Add(Measure(c.Identifier, c, body, c.ParameterList.Parameters.Count));
                    break;
                case LocalFunctionStatementSyntax l when BodyOf(l.Body, l.ExpressionBody) is { } body:
                    functions.Add(Measure(l.Identifier, l, body, l.ParameterList.Parameters.Count));
                    break;
                case AccessorDeclarationSyntax a when BodyOf(a.Body, a.ExpressionBody) is { } body:
                    // Set, init, add and remove accessors take the implicit value parameter, so they
                    // report one parameter. Get accessors report none.
                    functions.Add(Measure(a.Keyword, a, body,
                        a.Keyword.IsKind(SyntaxKind.SetKeyword) || a.Keyword.IsKind(SyntaxKind.InitKeyword)
                            || a.Keyword.IsKind(SyntaxKind.AddKeyword) || a.Keyword.IsKind(SyntaxKind.RemoveKeyword) ? 1 : 0,
                        PropertyNameOf(a) + "." + a.Keyword.Text));
                    break;
                // An expression-bodied property is its getter: `public int X => …`
                case PropertyDeclarationSyntax p when p.ExpressionBody is { } expression:
                    functions.Add(Measure(p.Identifier, p, expression, 0, p.Identifier.Text + ".get"));
                    break;
            }
        }

        var functionCount = functions.Count;
        var maxCyclomatic = functions.Count == 0 ? 0 : functions.Max(f => f.Cyclomatic);
        // The mean is rounded to one decimal place: scores 1, 2 and 4 give 2.3.
        var meanCyclomatic = functions.Count == 0 ? 0 : Math.Round(functions.Average(f => f.Cyclomatic), 1);
        // Ties in complexity keep source order by start position, so the report is the same on
        // every run. The function count still covers every function, not only the 20 reported.
        var reported = functions.OrderByDescending(f => f.Cyclomatic).ThenBy(f => f.Span.Start).Take(MaxFunctionsReported).ToList();
        return new FileMetrics(lines, functionCount, maxCyclomatic, meanCyclomatic, reported);
    }

    /// <summary>
    /// A body with no decision points scores 1.
    /// </summary>
    internal static int CyclomaticOf(SyntaxNode body) => 1 + CountDecisions(body);

    private static int CountDecisions(SyntaxNode node)
    {
        var count = 0;
        foreach (var child in node.ChildNodes())
        {
            // A nested local function's branches belong to its own score, not its parent's.
            if (child is LocalFunctionStatementSyntax)
                continue;
            // Only local functions are cut off here, so branches inside lambdas count toward the
            // function that contains them.
            count += Increment(child) + CountDecisions(child);
        }

        return count;
    }

    /// <summary>
    /// An else-if chain adds one per if. A switch statement itself adds nothing; each case label
    /// does, and a default label adds nothing.
    /// </summary>
    private static int Increment(SyntaxNode node) => node switch
    {
        IfStatementSyntax or ForStatementSyntax or CommonForEachStatementSyntax
            or WhileStatementSyntax or DoStatementSyntax or ConditionalExpressionSyntax
            or CatchClauseSyntax or CaseSwitchLabelSyntax or CasePatternSwitchLabelSyntax => 1,
        // `x switch { … }` — the catch-all arm adds no branch of its own
        SwitchExpressionArmSyntax arm => arm.Pattern is DiscardPatternSyntax ? 0 : 1,
        BinaryExpressionSyntax binary when binary.IsKind(SyntaxKind.LogicalAndExpression)
            || binary.IsKind(SyntaxKind.LogicalOrExpression)
            || binary.IsKind(SyntaxKind.CoalesceExpression) => 1,
        _ => 0,
    };

    private static FunctionMetric Measure(SyntaxToken identifier, SyntaxNode declaration,
        SyntaxNode body, int parameters, string? name = null)
    {
        var identifierSpan = identifier.GetLocation().GetLineSpan();
        var declarationSpan = declaration.GetLocation().GetLineSpan();
        return new FunctionMetric(
            name ?? identifier.Text,
            ContainerOf(declaration),
            new Span(identifier.SpanStart, identifier.Span.End),
            identifierSpan.StartLinePosition.Line,
            identifierSpan.StartLinePosition.Character,
            // metrics say where a reader enters and where the function ends
            declarationSpan.EndLinePosition.Line,
            CyclomaticOf(body),
            declarationSpan.EndLinePosition.Line - declarationSpan.StartLinePosition.Line + 1,
            parameters);
    }

    /// <summary>
    /// When both a block and an arrow body are present, the block is measured.
    /// </summary>
    private static SyntaxNode? BodyOf(BlockSyntax? block, ArrowExpressionClauseSyntax? expression) =>
        block ?? (SyntaxNode?)expression;

    /// <summary>The nearest enclosing class, struct, record, or member — file-scoped top-level code has none.</summary>
    private static string? ContainerOf(SyntaxNode declaration)
    {
        // The nearest owner wins. A local function inside a method reports the method, and an
        // accessor reports its property, indexer or event.
        for (var node = declaration.Parent; node is not null; node = node.Parent)
        {
            switch (node)
            {
                case LocalFunctionStatementSyntax l: return l.Identifier.Text;
                case MethodDeclarationSyntax m: return m.Identifier.Text;
                case ConstructorDeclarationSyntax c: return c.Identifier.Text;
                case PropertyDeclarationSyntax p: return p.Identifier.Text;
                case IndexerDeclarationSyntax: return "this[]";
                case EventDeclarationSyntax e: return e.Identifier.Text;
                case BaseTypeDeclarationSyntax t: return t.Identifier.Text;
            }
        }

        // A member with no enclosing type or member, such as a local function in top-level code,
        // has no container.
        return null;
    }

    private static string PropertyNameOf(AccessorDeclarationSyntax accessor)
    {
        for (var node = accessor.Parent; node is not null; node = node.Parent)
        {
            switch (node)
            {
                case PropertyDeclarationSyntax p: return p.Identifier.Text;
                case IndexerDeclarationSyntax: return "this[]";
                case EventDeclarationSyntax e: return e.Identifier.Text;
            }
        }

        // An accessor with no property, indexer or event above it is named with "?".
        return "?";
    }
}
