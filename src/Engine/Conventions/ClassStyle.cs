using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Protocol;

namespace Torvelia.Engine.Conventions;

/// <summary>
/// How a class already writes itself. Each choice adopts what the class shows and falls back on
/// the project's conventions only where the class shows nothing.
/// </summary>
public sealed class ClassStyle
{
    /// <summary>One indentation unit.</summary>
    public required string Indent { get; init; }
    public required string Eol { get; init; }
    public bool ThisPrefix { get; init; }
    public bool UnderscoreFields { get; init; }
    public bool DocumentsFields { get; init; }
    public bool MultiLineConstructor { get; init; }

    public static ClassStyle Detect(ClassDeclarationSyntax cls, string text, CsharpConventions config)
    {
        var fields = cls.Members.OfType<FieldDeclarationSyntax>().ToList();
        // Constants and statics follow type naming, so only private instance fields tell.
        var privateNames = fields.Where(f => !f.Modifiers.Any(m => m.IsKind(SyntaxKind.PublicKeyword) || m.IsKind(SyntaxKind.ProtectedKeyword)
                || m.IsKind(SyntaxKind.InternalKeyword) || m.IsKind(SyntaxKind.ConstKeyword) || m.IsKind(SyntaxKind.StaticKeyword)))
            .SelectMany(f => f.Declaration.Variables).Select(v => v.Identifier.Text).ToList();
        var fieldNames = fields.SelectMany(f => f.Declaration.Variables).Select(v => v.Identifier.Text).ToHashSet();

        // `this.` anywhere says yes; a field of the class named bare says no.
        bool? thisPrefix = cls.DescendantNodes().OfType<MemberAccessExpressionSyntax>().Any(m => m.Expression is ThisExpressionSyntax) ? true
            : cls.DescendantNodes().OfType<IdentifierNameSyntax>().Any(i => fieldNames.Contains(i.Identifier.Text)
                && !(i.Parent is MemberAccessExpressionSyntax access && access.Name == i)) ? false
            : null;

        var constructor = cls.Members.OfType<ConstructorDeclarationSyntax>()
            .FirstOrDefault(c => !c.Modifiers.Any(SyntaxKind.StaticKeyword));
        var lines = cls.SyntaxTree.GetText().Lines;
        int LineOf(int position) => lines.GetLineFromPosition(position).LineNumber;

        return new ClassStyle
        {
            Eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n",
            Indent = IndentUnit(cls, text) ?? config.Indent.Unit,
            UnderscoreFields = privateNames.Count > 0
                ? privateNames.Any(n => n.StartsWith('_'))
                : config.MemberAccess.FieldNaming == "_camelCase",
            ThisPrefix = thisPrefix ?? config.MemberAccess.ThisPrefix,
            DocumentsFields = fields.Count > 0
                ? fields.Any(f => f.GetLeadingTrivia().Any(t => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)
                    || t.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia)))
                : config.XmlDocs.DocumentPrivateFields,
            // A parameter that starts on another line than the token before it.
            MultiLineConstructor = constructor?.ParameterList.Parameters
                .Any(p => LineOf(p.SpanStart) != LineOf(p.GetFirstToken().GetPreviousToken().SpanStart)) == true,
        };
    }

    /// <summary>"IOrderRepository" gives orderRepository, "ILogger&lt;T&gt;" gives logger.</summary>
    public string FieldName(string serviceType)
    {
        var name = serviceType.Split('<')[0].Split('.')[^1];
        if (name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1])) name = name[1..];
        name = char.ToLowerInvariant(name[0]) + name[1..];
        return UnderscoreFields ? "_" + name : name;
    }

    /// <summary>
    /// How the constructor writes the field. Without an underscore the parameter has the field's
    /// name, so the field needs <c>this.</c> to be told apart.
    /// </summary>
    public string Access(string field) =>
        ThisPrefix || !field.StartsWith('_') ? "this." + field : field;

    /// <summary>The class's members' indentation less its own, or null when it has no members.</summary>
    private static string? IndentUnit(ClassDeclarationSyntax cls, string text)
    {
        var member = cls.Members.FirstOrDefault();
        if (member is null) return null;
        var own = LeadingWhitespace(cls, text);
        var inner = LeadingWhitespace(member, text);
        return inner.Length > own.Length && inner.StartsWith(own, StringComparison.Ordinal) ? inner[own.Length..] : null;
    }

    private static string LeadingWhitespace(SyntaxNode node, string text)
    {
        var lineStart = text.LastIndexOf('\n', Math.Max(0, node.SpanStart - 1)) + 1;
        var prefix = text[lineStart..node.SpanStart];
        return prefix.All(c => c is ' ' or '\t') ? prefix : string.Empty;
    }
}
