using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Protocol;

namespace Torvelia.Engine.Conventions;

/// <summary>Adds a using directive to a file that lacks it.</summary>
public static class UsingInserter
{
    /// <summary>
    /// A zero-width edit writing <c>using namespaceName;</c> after the file's last using, or before
    /// its first declaration when it has none; null when the file already sees that namespace.
    /// </summary>
    public static EditOp? Insert(CompilationUnitSyntax root, string text, string namespaceName, string eol, string uri)
    {
        var namespaces = root.Members.OfType<BaseNamespaceDeclarationSyntax>().ToList();
        var usings = root.Usings.Concat(namespaces.SelectMany(n => n.Usings)).OrderBy(u => u.SpanStart).ToList();
        if (usings.Any(u => u.Alias is null && u.Name?.ToString() == namespaceName)
            || namespaces.Any(n => n.Name.ToString() == namespaceName || n.Name.ToString().StartsWith(namespaceName + ".", StringComparison.Ordinal)))
        {
            return null;
        }

        int at;
        string insert;
        if (usings.Count > 0)
        {
            var last = usings[^1];
            var lineStart = text.LastIndexOf('\n', Math.Max(0, last.SpanStart - 1)) + 1;
            at = last.Span.End;
            insert = eol + text[lineStart..last.SpanStart] + "using " + namespaceName + ";";
        }
        else
        {
            // A doc comment belongs to the declaration below it, so the using goes above it.
            var first = root.Members.FirstOrDefault();
            var doc = first?.GetLeadingTrivia().Where(t => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)
                || t.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia)).Select(t => (int?)t.SpanStart).FirstOrDefault();
            at = doc ?? first?.SpanStart ?? 0;
            insert = "using " + namespaceName + ";" + eol + eol;
        }

        return new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Span(at, at),
            Text = insert,
            Reason = "import " + namespaceName,
        };
    }
}
