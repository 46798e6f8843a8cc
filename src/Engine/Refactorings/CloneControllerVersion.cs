using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Engine.Tier1;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

/// <summary>
/// Clone a controller file into another API-version folder — the mechanical core of the
/// "add API v2 for this controller" workflow. The result is a multi-file plan that creates
/// the new controller file.
/// </summary>
public static class CloneControllerVersion
{
    public const string Id = "cs.cloneControllerVersion";

    /// <summary>A path segment that versions an API surface — `Controllers/V1`, `Api\V12`.</summary>
    private static readonly Regex VersionSegment = new(@"[\\/]V(\d+)[\\/]", RegexOptions.Compiled);

    public static RefactorPlan Execute(string uri, string text, int version, string workspaceRoot,
        CsharpConventions config)
    {
        var preconditions = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = tree.GetCompilationUnitRoot();
        // Only error-level diagnostics block the plan; warnings in the parse are accepted.
        bool parsed = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        preconditions.Add(new PreconditionResult("noSyntaxErrors", "The file parses without syntax errors", parsed,
            parsed ? null : "The file has syntax errors, so every offset here would be a guess. Fix them first."));
        if (!parsed)
            return Refuse(uri, preconditions, warnings, snapshot);

        var filePath = FilePathOf(uri);
        var match = VersionSegment.Match(filePath);
        preconditions.Add(new PreconditionResult("inVersionFolder", "The file is in a versioned folder such as Controllers/V1", match.Success,
            match.Success ? null : "This file is not under a `V<number>` folder, so there is no next version to clone into."));
        if (!match.Success)
            return Refuse(uri, preconditions, warnings, snapshot);

        // Only the first class in the file is checked; later classes do not count toward the
        // controller test.
        var declaration = root.DescendantNodes().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        bool isController = declaration is not null
            && (declaration.Identifier.Text.EndsWith("Controller", StringComparison.Ordinal)
                || declaration.BaseList?.Types.Any(t => t.Type.ToString().Contains("Controller", StringComparison.Ordinal)) == true);
        preconditions.Add(new PreconditionResult("isController", "The file declares a controller", isController,
            isController ? null : "Only a controller can be cloned into another API version."));
        if (declaration is null || !isController)
            return Refuse(uri, preconditions, warnings, snapshot);

        // Group 1 holds digits only, but a number beyond int range would make int.Parse throw.
        // Example: "/V1/" gives nextVersion 2, tokens "V1" and "V2".
        int nextVersion = int.Parse(match.Groups[1].Value) + 1;
        string currentToken = $"V{nextVersion - 1}";
        string nextToken = $"V{nextVersion}";

        // Only the first matching segment is replaced, and only inside it. For
        // "src/Api/V3/Controllers/V1/X.cs" the match is "/V3/", so the target is
        // "src/Api/V4/Controllers/V1/X.cs".
        var targetPath = filePath[..match.Index] + match.Value.Replace(currentToken, nextToken, StringComparison.Ordinal)
            + filePath[(match.Index + match.Length)..];
        // The target is checked on disk at plan time; a file created before the plan is applied is
        // not caught here.
        bool exists = File.Exists(targetPath);
        preconditions.Add(new PreconditionResult("targetDoesNotExist", $"The {nextToken} copy does not already exist", !exists,
            exists ? $"{targetPath} already exists." : null));
        if (exists)
            return Refuse(uri, preconditions, warnings, snapshot);

        var index = DeclarationIndex.Build(workspaceRoot);
        var clone = Rewrite(root, text, currentToken, nextToken, index, out var keptAtOldVersion);

        // Types the rename could not resolve still name the *old* version. Renaming the file does
        // not change that, and claiming the clone is fully converted would be wrong — so say so,
        // instead of shipping a half-versioned controller silently.
        if (keptAtOldVersion.Count > 0)
            warnings.Add(new PlanWarning(
                $"{string.Join(", ", keptAtOldVersion.Take(6))}{(keptAtOldVersion.Count > 6 ? ", …" : string.Empty)} {(keptAtOldVersion.Count == 1 ? "has" : "have")} no {nextToken} counterpart, so the clone still references the {currentToken} type(s). Create them and re-point by hand."));

        var collision = FindRouteCollision(index, clone, targetPath);
        if (collision is not null)
            warnings.Add(new PlanWarning(
                $"The resulting route looks like the one already served by {Path.GetFileName(collision)}. A duplicate route is a startup exception, not a compile error — check before applying."));

        warnings.Add(new PlanWarning("Swagger/API-versioning configuration and any gateway policies are not updated — only the controller file is."));

        // Line endings are detected from the source file. Any CRLF in it marks the whole clone as
        // crlf.
        var eol = text.Contains("\r\n", StringComparison.Ordinal) ? "crlf" : "lf";
        var ops = new List<EditOp>
        {
            new() { Op = "createFile", Uri = new Uri(targetPath).AbsoluteUri, Text = clone, Encoding = config.Encoding, Eol = eol, Reason = $"create the {nextToken} controller" },
        };

        return new RefactorPlan(
            Id, $"Clone controller to {nextToken}", "availableWithWarnings", 1, "multiFile",
            preconditions, ops, warnings, new[] { snapshot },
            clone.Split('\n').Length,
            new[] { new EditLocation(new Uri(targetPath).AbsoluteUri, new Span(0, 0)) });
    }

    /// <summary>
    /// Rename the version everywhere it has to change — the file-scoped namespace, the `using`
    /// directives that import the same immediate models, the route segment, and every
    /// <c>V<see cref="int"/></c> type or member that names its own models — leaving other types
    /// and identifiers untouched.
    ///
    /// The type rename is resolved through the workspace's <see cref="DeclarationIndex"/> rather than
    /// string-matched, because that is the difference between *every* `V1...` identifier and a
    /// *convention* of the form `Foo` → `V(n+1).Foo`. A candidate with no declaration anywhere in
    /// the workspace is left alone and counted, so the caller can say the clone is incomplete.
    /// </summary>
    private static string Rewrite(CompilationUnitSyntax root, string text, string fromToken, string toToken,
        DeclarationIndex index, out List<string> keptAtOldVersion)
    {
        var edits = new List<(int Start, int End, string Text)>();
        var kept = new List<string>();

        // Namespaces and `using` directives name whole versions, not individual models, and the
        // clone has to compile against its sibling — so every version-segment occurrence here is
        // converted, declaration of the file's own namespace included.
        foreach (var name in root.DescendantNodes().OfType<NameSyntax>())
        {
            // Only names whose direct parent is the namespace or using directive are taken, so a
            // qualified name is edited once as a whole. Its inner qualifiers are skipped here and
            // by IsPartOfNamespaceOrUsingName below, so no two edits overlap.
            if (name.Parent is not (BaseNamespaceDeclarationSyntax or UsingDirectiveSyntax))
                continue;
            var nameText = name.ToString();
            if (ContainsSegment(nameText, fromToken))
                edits.Add((name.SpanStart, name.Span.End, ReplaceSegment(nameText, fromToken, toToken)));
        }

        // String-literal paths — `[ExportAttribute("api/V1/DocumentTypes")]` and friends —
        // reference the version too, and would leave the clone advertising its own removal.
        foreach (var literal in root.DescendantNodes().OfType<LiteralExpressionSyntax>())
        {
            if (!literal.IsKind(SyntaxKind.StringLiteralExpression)) continue;
            // Only literals inside an attribute are converted; version strings in method bodies
            // stay as they are.
            if (literal.FirstAncestorOrSelf<AttributeSyntax>() is null) continue;

            var current = literal.Token.ValueText;
            // The lookarounds keep the token whole, so with V1 the string "api/v1/x" matches but
            // "V10" and "AV1" do not. Case is ignored on input, and a lowercase match keeps a
            // lowercase replacement, so "api/v1" becomes "api/v2", not "api/V2".
            var converted = Regex.Replace(current, $"(?<![A-Za-z0-9]){Regex.Escape(fromToken)}(?![A-Za-z0-9])",
                match => char.IsLower(match.Value[0]) ? toToken.ToLowerInvariant() : toToken,
                RegexOptions.IgnoreCase);
            if (!string.Equals(current, converted, StringComparison.Ordinal))
                edits.Add((literal.SpanStart, literal.Span.End, SymbolDisplay.FormatLiteral(converted, quote: true)));
        }

        // Identifiers that *themselves* embed the version and belong to the controller's API
        // surface. A candidate is converted only when a type by that exact name exists in the
        // workspace, so an unrelated `V1Settings` in the same folder is never touched. `VAT` and
        // friends fail that test for free, because they contain no `fromToken`.
        foreach (var identifier in root.DescendantNodes().OfType<IdentifierNameSyntax>())
        {
            var name = identifier.Identifier.Text;
            if (!name.Contains(fromToken, StringComparison.Ordinal)) continue;
            // Identifiers inside namespace or using names are already covered by the segment edit
            // above; editing them again would add a second, overlapping span.
            if (IsPartOfNamespaceOrUsingName(identifier)) continue;

            var converted = name.Replace(fromToken, toToken, StringComparison.Ordinal);
            // The replaced name must exist in the index. With V1, "V1OrderDto" becomes
            // "V2OrderDto" only if a V2OrderDto is declared somewhere; otherwise the name is kept
            // and reported.
            if (index.Find(converted).Count > 0)
                edits.Add((identifier.SpanStart, identifier.Span.End, converted));
            // Not converted: left as `V1…` and recorded, so the caller can warn about it.
            else if (!kept.Contains(name, StringComparer.Ordinal))
                kept.Add(name);
        }

        keptAtOldVersion = kept;

        var result = text;
        // Edits are applied from the highest start offset down, so each splice leaves the offsets
        // of the earlier, still-pending edits valid. Ascending order would shift every later span
        // by the length difference of the earlier replacements.
        foreach (var edit in edits.OrderByDescending(e => e.Start))
            result = result.Substring(0, edit.Start) + edit.Text + result.Substring(edit.End);
        return result;
    }

    /// <summary>True if a `using`, namespace declaration or a qualifier of one is this identifier.</summary>
    private static bool IsPartOfNamespaceOrUsingName(SyntaxNode node)
    {
        for (SyntaxNode? current = node; current is not null; current = current.Parent)
        {
            // The walk climbs only through NameSyntax parents. Any other parent ends it with
            // false, so an identifier in a method body is never treated as part of a using.
            if (current.Parent is UsingDirectiveSyntax) return true;
            if (current.Parent is BaseNamespaceDeclarationSyntax declaration && declaration.Name == current) return true;
            if (current.Parent is not NameSyntax) return false;
        }
        return false;
    }

    private static bool ContainsSegment(string dotted, string token)
        => dotted.Split('.').Any(segment => string.Equals(segment, token, StringComparison.Ordinal));

    private static string ReplaceSegment(string dotted, string from, string to)
        => string.Join('.', dotted.Split('.').Select(segment => string.Equals(segment, from, StringComparison.Ordinal) ? to : segment));

    /// <summary>
    /// Two controllers serving one route is a *startup* exception, not a compile error, so it
    /// has to be surfaced here — it is otherwise the classic way these clones break.
    /// </summary>
    private static string? FindRouteCollision(DeclarationIndex index, string cloneText, string targetPath)
    {
        var template = RouteTemplateOf(cloneText);
        if (template is null) return null;

        foreach (var record in index.All().Where(r => r.Name.EndsWith("Controller", StringComparison.Ordinal)))
        {
            // The clone's own future path is skipped, and paths are compared ignoring case, which
            // suits case-insensitive file systems.
            if (string.Equals(record.FilePath, targetPath, StringComparison.OrdinalIgnoreCase)) continue;
            string other;
            try { other = File.ReadAllText(record.FilePath); }
            catch (IOException) { continue; }

            // Routes are compared as whole template strings, ignoring case. Routes built from
            // tokens like [controller] or with extra spaces only collide on exact text.
            if (string.Equals(RouteTemplateOf(other), template, StringComparison.OrdinalIgnoreCase))
                return record.FilePath;
        }
        return null;
    }

    private static string? RouteTemplateOf(string text)
    {
        // Only the first [Route("...")] with a plain literal is found. Named arguments, verbatim
        // strings or attributes without brackets give null, and then no collision check is made.
        var match = Regex.Match(text, @"\[Route\(""([^""]+)""\)\]");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static string FilePathOf(string uri) => uri.StartsWith("file:", StringComparison.Ordinal)
        ? new Uri(uri).LocalPath : uri;

    private static RefactorPlan Refuse(string uri, List<PreconditionResult> preconditions, List<PlanWarning> warnings, FileSnapshot snapshot)
        => new(Id, "Clone controller", "unavailable", 1, "multiFile",
               preconditions, Array.Empty<EditOp>(), warnings, new[] { snapshot }, null, null);
}
