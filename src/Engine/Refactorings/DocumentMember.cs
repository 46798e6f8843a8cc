/*
 * Builds a plan that inserts XML documentation above the method, property or constructor under the
 * caret in one C# file. Execute parses the text and checks three preconditions in turn (no syntax
 * errors, caret on a member, no existing doc comment), handing off to Refuse at the first failure.
 * It then picks the enclosing class's style or a default one, tries to copy documentation lines
 * from a same-named member of an implemented interface found through the workspace declaration
 * index, and otherwise builds an empty skeleton. The lines become one zero-width replace edit at
 * the member's start.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Engine.Conventions;
using Torvelia.Engine.Tier1;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

public static class DocumentMember
{
    public const string Id = "cs.documentMember";

    /// <summary>
    /// The caret is a character offset into text; the snapshot pairs the uri and version with a
    /// SHA-256 of the text.
    /// </summary>
    public static RefactorPlan Execute(string uri, string text, int version, int caret, string? workspaceRoot, CsharpConventions config)
    {
        var preconditions = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = (CompilationUnitSyntax)tree.GetRoot();
        var parsed = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        preconditions.Add(new PreconditionResult("noSyntaxErrors", "The file parses without syntax errors", parsed, parsed ? null : "The file has syntax errors, so every offset here would be a guess. Fix them first."));
        if (!parsed) return Refuse(uri, preconditions, warnings, snapshot);

        // Testing FullSpan as well as Span lets a caret in the blank lines or comments just above
        // a member select it; if several candidates contain the caret, the one starting last wins.
        var member = root.DescendantNodes().OfType<MemberDeclarationSyntax>()
            .Where(m => m is MethodDeclarationSyntax or PropertyDeclarationSyntax or ConstructorDeclarationSyntax)
            .Where(m => m.Span.Contains(caret) || m.FullSpan.Contains(caret))
            .OrderByDescending(m => m.SpanStart).FirstOrDefault();
        preconditions.Add(new PreconditionResult("onMember", "The caret is on a method, property or constructor", member is not null, member is null ? "Place the caret on the member you want documented." : null));
        if (member is null) return Refuse(uri, preconditions, warnings, snapshot);

        static bool Doc(SyntaxTrivia t) => t.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) || t.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia);
        // Only the member's own leading trivia is checked, which sits before any attributes
        // because they belong to the member's first token.
        var already = member.GetLeadingTrivia().Any(Doc);
        preconditions.Add(new PreconditionResult("notAlreadyDocumented", "The member has no XML documentation yet", !already, already ? "This member is already documented." : null));
        if (already) return Refuse(uri, preconditions, warnings, snapshot);

        // Members of structs, records or interfaces get no class here, so they use the default
        // style and are never matched against an interface.
        var cls = member.Ancestors().OfType<ClassDeclarationSyntax>().FirstOrDefault();
        var style = cls is not null ? ClassStyle.Detect(cls, text, config) : DefaultStyle(text, config);
        var indent = IndentOf(member, text);

        var copied = cls is not null ? TryCopyFromInterface(cls, member, workspaceRoot) : null;
        var body = copied ?? Skeleton(member, cls, config);
        if (copied is not null)
            warnings.Add(new PlanWarning("The wording was copied verbatim from the interface. That is deliberate — these repos disable SA1625 so the contract and the implementation can read identically."));

        // The edit is inserted at SpanStart, which is after the member's existing indentation. The
        // indent after each Eol starts the next line, and after the last restores the member line.
        var inserted = string.Join(string.Empty, body.Select(l => l + style.Eol + indent));
        // A span whose start equals its end makes the replace a pure insertion, so the member's
        // text is left untouched.
        var edit = new EditOp
        {
            Op = "replace", Uri = uri,
            Span = new Span(member.SpanStart, member.SpanStart),
            Text = inserted,
            Reason = "add XML documentation",
        };

        // The count after the status is 1 only when the wording was copied, and body.Count is the
        // number of documentation lines added.
        return new RefactorPlan(Id, "Document member",
            warnings.Count > 0 ? "availableWithWarnings" : "available",
            copied is not null ? 1 : 0, "sameFile", preconditions, [edit], warnings, [snapshot],
            body.Count,
            [new EditLocation(uri, new Span(member.SpanStart, member.SpanStart))]);
    }

    /// <summary>
    /// Looks for an interface among the class's base types, declared in the workspace, that has a
    /// member with the same name, and returns that member's XML documentation lines verbatim.
    /// Returns null when there is none, so that a skeleton is generated instead.
    /// </summary>
    static List<string>? TryCopyFromInterface(ClassDeclarationSyntax cls, MemberDeclarationSyntax member, string? workspaceRoot)
    {
        var name = MemberName(member);
        if (name is null) return null;

        var bases = cls.BaseList?.Types.Select(t => t.Type.ToString())
            .Where(n => n.Length > 1 && n[0] == 'I' && char.IsUpper(n[1])).ToList();
        if (bases is not { Count: > 0 }) return null;

        var index = DeclarationIndex.Build(workspaceRoot);
        foreach (var baseName in bases)
        {
            // Type arguments are cut off before the lookup: "IRepository<T>" becomes
            // "IRepository".
            var simple = baseName.Split('<')[0];
            foreach (var iface in index.Find(simple).Where(d => d.Kind == Tier1.TypeKind.Interface))
            {
                string source;
                // A file that cannot be read is skipped; only IOException is caught here.
                try { source = File.ReadAllText(iface.FilePath); } catch (IOException) { continue; }
                var interfaceTree = CSharpSyntaxTree.ParseText(source);
                var ifaceRoot = (CompilationUnitSyntax)interfaceTree.GetRoot();
                // Matching is by name alone, so the first declaration in the interface's file with
                // that name supplies the text, whatever its parameters.
                var interfaceMember = ifaceRoot.DescendantNodes().OfType<MemberDeclarationSyntax>()
                    .FirstOrDefault(m => MemberName(m) == name);
                if (interfaceMember is null) continue;

                // The first documentation trivia found is returned at once.
                foreach (var trivia in interfaceMember.GetLeadingTrivia())
                {
                    if (!trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) &&
                        !trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia)) continue;
                    // Lines, with their comment slashes, as the interface carries them.
                    return source.Substring(trivia.FullSpan.Start, trivia.FullSpan.Length)
                        .Replace("\r\n", "\n").Split('\n')
                        .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Lines are returned without indentation or line endings, which Execute adds when joining
    /// them.
    /// </summary>
    static List<string> Skeleton(MemberDeclarationSyntax member, ClassDeclarationSyntax? cls, CsharpConventions config)
    {
        var body = new List<string>();
        switch (member)
        {
            case ConstructorDeclarationSyntax ctor:
                {
                    var typeName = cls?.Identifier.Text ?? ctor.Identifier.Text;
                    body.Add("/// <summary>");
                    // The {typeName} placeholder in the configured summary is replaced by the
                    // class name, or by the constructor's own name outside a class.
                    body.Add("/// " + config.XmlDocs.CtorSummary.Replace("{typeName}", typeName));
                    body.Add("/// </summary>");
                    foreach (var p in ctor.ParameterList.Parameters)
                        body.Add($"/// <param name=\"{p.Identifier.Text}\"></param>");
                    break;
                }
            case MethodDeclarationSyntax method:
                body.Add("/// <summary></summary>");
                // Default for this list type is empty, so a method without type parameters adds no
                // typeparam lines.
                foreach (var tp in method.TypeParameterList?.Parameters ?? default)
                    body.Add($"/// <typeparam name=\"{tp.Identifier.Text}\"></typeparam>");
                foreach (var p in method.ParameterList.Parameters)
                    body.Add($"/// <param name=\"{p.Identifier.Text}\"></param>");
                // Only the void keyword suppresses the returns tag; a Task-returning method still
                // gets one.
                if (method.ReturnType is not PredefinedTypeSyntax { Keyword.RawKind: (int)SyntaxKind.VoidKeyword })
                    body.Add("/// <returns></returns>");
                break;
            case PropertyDeclarationSyntax:
                body.Add("/// <summary></summary>");
                break;
        }
        return body;
    }

    /// <summary>
    /// Constructors yield null, which makes TryCopyFromInterface skip them.
    /// </summary>
    static string? MemberName(MemberDeclarationSyntax member) => member switch
    {
        MethodDeclarationSyntax m => m.Identifier.Text,
        PropertyDeclarationSyntax p => p.Identifier.Text,
        _ => null,
    };

    /// <summary>
    /// A single CRLF anywhere in the text makes CRLF the line ending for the inserted lines.
    /// </summary>
    static ClassStyle DefaultStyle(string text, CsharpConventions config) => new()
    {
        Indent = config.Indent.Unit,
        Eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n",
        ThisPrefix = config.MemberAccess.ThisPrefix,
        UnderscoreFields = config.MemberAccess.FieldNaming == "_camelCase",
        DocumentsFields = config.XmlDocs.DocumentPrivateFields,
        MultiLineConstructor = false,
    };

    /// <summary>
    /// With "class C {\n    void M(){}" and the member at offset 14, LastIndexOf finds the newline
    /// at 9, so the prefix is text[10..14], four spaces. If code precedes the member on its line,
    /// the prefix is not all whitespace and no indent is used.
    /// </summary>
    static string IndentOf(SyntaxNode node, string text)
    {
        // Math.Max keeps the search start valid for a member at offset 0, where the line start
        // becomes 0.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, node.SpanStart - 1)) + 1;
        var prefix = text[lineStart..node.SpanStart];
        return prefix.All(char.IsWhiteSpace) ? prefix : string.Empty;
    }

    /// <summary>
    /// A refused plan carries no edits, and its preconditions list ends with the check that failed.
    /// </summary>
    static RefactorPlan Refuse(string uri, List<PreconditionResult> preconditions, List<PlanWarning> warnings, FileSnapshot snapshot)
        => new(Id, "Document member", "unavailable", 0, "sameFile", preconditions, [], warnings, [snapshot]);
}
