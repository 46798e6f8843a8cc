using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Engine.Conventions;
using Torvelia.Engine.Tier1;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

/// <summary>
/// Put an existing class's public instance methods and properties on a new interface
/// in its own file, and add that interface to the class's base list.
///
/// The target folder is learned from the declarations Tier 1 indexed: where the
/// interfaces of the class's neighbours live. When nothing can be learned, the file
/// goes next to the class and the plan says so.
///
/// It does not move anything, and it does not touch another file except to add the
/// interface to the class's own base list.
/// </summary>
public static class ExtractInterface
{
    public const string Id = "cs.extractInterface";

    public static RefactorPlan Execute(string uri, string text, int version, int caret,
        string workspaceRoot, string? requestedName, CsharpConventions config)
    {
        var preconditions = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        // The snapshot carries the version and a hash of the text, which records the exact content
        // these offsets refer to.
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = (CompilationUnitSyntax)tree.GetRoot();

        // Any error-severity diagnostic refuses the plan, because every span used below comes from
        // this tree.
        bool parses = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        preconditions.Add(new PreconditionResult("noSyntaxErrors",
            "The file parses without syntax errors", parses,
            parses ? null : "The file has syntax errors, so every offset here would be a guess. Fix them first."));
        if (!parses) return Refuse(uri, preconditions, warnings, snapshot);

        // Takes the innermost class around the caret. A nested class starts later than the class
        // that encloses it, so ordering by descending start picks the nested one.
        var cls = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
            .Where(c => c.Span.Contains(caret))
            .OrderByDescending(c => c.SpanStart)
            .FirstOrDefault();
        preconditions.Add(new PreconditionResult("insideClass", "The caret is inside a class",
            cls is not null,
            cls is null ? "Place the caret inside the class you want to extract an interface from." : null));
        if (cls is null) return Refuse(uri, preconditions, warnings, snapshot);

        // With no requested name the default prefixes "I". For example, class Widget gives
        // IWidget. A requested name is used trimmed, as given.
        string interfaceName = string.IsNullOrWhiteSpace(requestedName)
            ? "I" + cls.Identifier.Text
            : requestedName.Trim();

        // Carry over only what an interface can declare: public instance methods and
        // properties. Nothing private, nothing static, nothing overriding.
        var members = cls.Members.Where(IsExtractable).ToList();
        preconditions.Add(new PreconditionResult("hasPublicMembers",
            "The class has public instance members to extract", members.Count > 0,
            members.Count > 0 ? null : $"{cls.Identifier.Text} has no public instance methods or properties to put on an interface."));
        if (members.Count == 0) return Refuse(uri, preconditions, warnings, snapshot);

        // This compares the base-type text exactly and ordinally. A qualified or generic spelling
        // such as Ns.IWidget does not match IWidget.
        bool alreadyImplements = cls.BaseList?.Types.Any(t =>
            string.Equals(t.Type.ToString(), interfaceName, StringComparison.Ordinal)) == true;
        preconditions.Add(new PreconditionResult("notAlreadyImplemented",
            $"{cls.Identifier.Text} does not already implement {interfaceName}",
            !alreadyImplements,
            alreadyImplements ? $"{cls.Identifier.Text} already implements {interfaceName}." : null));
        if (alreadyImplements) return Refuse(uri, preconditions, warnings, snapshot);

        // --- the folder, and the namespace inside it ---------------------------
        string filePath = FilePathOf(uri);
        var index = DeclarationIndex.Build(workspaceRoot);
        var layout = InterfaceLayout.Learn(index, filePath, workspaceRoot);
        // When no layout is learned, the interface goes in the folder of the class's own file.
        string targetDirectory = layout?.TargetDirectory ?? Path.GetDirectoryName(filePath)!;

        if (layout is not null)
            warnings.Add(new PlanWarning(
                $"Target folder learned from {layout.Support} sibling class(es) — for example {layout.Evidence}."));
        else
            warnings.Add(new PlanWarning(
                "No sibling class in this folder implements an interface that lives elsewhere, " +
                "so the interface is being created next to the class. Move it if that is not where " +
                "this project keeps contracts."));

        string targetPath = Path.Combine(targetDirectory, interfaceName + ".cs");
        // The check is against the disk at planning time, so an existing file is never
        // overwritten.
        preconditions.Add(new PreconditionResult("targetDoesNotExist",
            $"{interfaceName}.cs does not already exist", !File.Exists(targetPath),
            File.Exists(targetPath) ? $"{targetPath} already exists." : null));
        if (File.Exists(targetPath)) return Refuse(uri, preconditions, warnings, snapshot);

        var style = ClassStyle.Detect(cls, text, config);
        // The namespace comes from a sibling declared in the target folder first. Otherwise it is
        // the class's own namespace, which is empty when the class has none.
        string namespaceName = NamespaceForDirectory(index, targetDirectory)
            ?? NamespaceOf(cls);

        string newFileText = BuildInterfaceFile(HeaderFromNeighbour(targetDirectory, interfaceName + ".cs", style.Eol),
            namespaceName, interfaceName, cls, members, text, style, config);

        var edits = new List<EditOp>
        {
            new()
            {
                Op = "createFile",
                Uri = new Uri(targetPath).AbsoluteUri,
                Text = newFileText,
                Encoding = config.Encoding,
                Eol = style.Eol == "\r\n" ? "crlf" : "lf",
                Reason = $"create {interfaceName}.cs"
            },
            BaseListEdit(cls, interfaceName, uri)
        };

        // The line count is the number of pieces after splitting on '\n'. The single location
        // points at the start of the new file.
        return new RefactorPlan(Id, $"Extract {interfaceName}", "availableWithWarnings", 1, "multiFile",
            preconditions, edits, warnings, [snapshot],
            newFileText.Split('\n').Length,
            [new EditLocation(new Uri(targetPath).AbsoluteUri, new Span(0, 0))]);
    }

    private static bool IsExtractable(MemberDeclarationSyntax member)
    {
        // The member must carry the public keyword explicitly. Static and override members are
        // excluded even when public.
        if (!member.Modifiers.Any(SyntaxKind.PublicKeyword)) return false;
        if (member.Modifiers.Any(SyntaxKind.StaticKeyword) || member.Modifiers.Any(SyntaxKind.OverrideKeyword)) return false;
        return member is MethodDeclarationSyntax or PropertyDeclarationSyntax;
    }

    // --- the file -------------------------------------------------------------

    private static string BuildInterfaceFile(string header, string namespaceName, string interfaceName,
        ClassDeclarationSyntax cls, IReadOnlyList<MemberDeclarationSyntax> members, string text,
        ClassStyle style, CsharpConventions config)
    {
        string eol = style.Eol;
        string indent = style.Indent;
        bool fileScoped = config.NamespaceStyle == "fileScoped" || namespaceName.Length == 0;
        // With file-scoped namespaces, or none, the type sits at column zero and members get one
        // indent. With block namespaces, each gets one more level.
        string memberIndent = fileScoped ? indent : indent + indent;
        string typeIndent = fileScoped ? string.Empty : indent;

        var sb = new StringBuilder();
        sb.Append(header);

        // The class file's usings come along, so the copied signatures name the same types.
        var usings = ((CompilationUnitSyntax)cls.SyntaxTree.GetRoot()).Usings
            .Concat(cls.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().Reverse().SelectMany(n => n.Usings)).ToList();
        foreach (var u in usings) sb.Append(u.ToString()).Append(eol);
        if (usings.Count > 0) sb.Append(eol);

        if (fileScoped)
        {
            if (namespaceName.Length > 0) sb.Append("namespace ").Append(namespaceName).Append(';').Append(eol).Append(eol);
        }
        else
        {
            sb.Append("namespace ").Append(namespaceName).Append(eol);
            sb.Append('{').Append(eol);
        }

        // The class's doc comment becomes the interface's doc comment, indented to the type's
        // depth.
        var classDoc = DocLines(cls, text);
        if (classDoc is not null)
            foreach (var line in classDoc) sb.Append(typeIndent).Append(line).Append(eol);

        sb.Append(typeIndent).Append("public interface ").Append(interfaceName).Append(cls.TypeParameterList?.ToString())
            .Append(string.Concat(cls.ConstraintClauses.Select(c => " " + c))).Append(eol);
        sb.Append(typeIndent).Append('{').Append(eol);

        for (int i = 0; i < members.Count; i++)
        {
            // A blank line between members.
            if (i > 0) sb.Append(eol);

            var doc = DocLines(members[i], text);
            if (doc is not null)
                foreach (var line in doc) sb.Append(memberIndent).Append(line).Append(eol);

            sb.Append(memberIndent).Append(SignatureOf(members[i])).Append(eol);
        }

        sb.Append(typeIndent).Append('}').Append(eol);
        if (!fileScoped) sb.Append('}').Append(eol);

        return sb.ToString();
    }

    /// <summary>
    /// Body-less signature text. A method keeps its return type, name, type parameters,
    /// parameters and constraints; a property keeps its type, name and the accessors
    /// that are neither private, protected nor internal.
    /// </summary>
    private static string SignatureOf(MemberDeclarationSyntax member)
    {
        switch (member)
        {
            case MethodDeclarationSyntax m:
                {
                    string parameters = string.Join(", ", m.ParameterList.Parameters.Select(p => p.ToString()));
                    string typeParameters = m.TypeParameterList?.ToString() ?? string.Empty;
                    string constraints = m.ConstraintClauses.Count > 0
                        ? " " + string.Join(" ", m.ConstraintClauses.Select(c => c.ToString()))
                        : string.Empty;
                    // Parameters, type parameters and constraints are copied as written, including
                    // defaults, modifiers and attributes on parameters. Only the body and the
                    // method's own modifiers are dropped.
                    return $"{m.ReturnType} {m.Identifier.Text}{typeParameters}({parameters}){constraints};";
                }
            case PropertyDeclarationSyntax p:
                {
                    // Private, protected and internal accessors are left out, so a property with a
                    // private setter becomes get-only. An expression-bodied property, which has no
                    // accessor list, becomes get-only.
                    var accessors = p.AccessorList?.Accessors
                        .Where(a => !a.Modifiers.Any(SyntaxKind.PrivateKeyword) && !a.Modifiers.Any(SyntaxKind.ProtectedKeyword)
                            && !a.Modifiers.Any(SyntaxKind.InternalKeyword))
                        .Select(a => a.Keyword.Text + ";")
                        ?? (p.ExpressionBody is not null ? new[] { "get;" } : Enumerable.Empty<string>());
                    return $"{p.Type} {p.Identifier.Text} {{ {string.Join(" ", accessors)} }}";
                }
            default:
                return "// unsupported member";
        }
    }

    /// <summary>
    /// One edit on the class's own file: add the base type by writing `, IFoo` right
    /// after its last one, or `: IFoo` after the primary constructor's parameters, the
    /// type-parameter list or the name when there is no base list at all. A generic class
    /// implements the interface with its own type parameters, as `IFoo<T>`.
    /// </summary>
    private static EditOp BaseListEdit(ClassDeclarationSyntax cls, string interfaceName, string uri)
    {
        // Inserts a zero-width edit right after the last existing base type. Any constraint
        // clauses or the body further on stay untouched.
        if (cls.BaseList is { Types.Count: > 0 } baseList)
        {
            var last = baseList.Types.Last();
            return new EditOp
            {
                Op = "replace",
                Uri = uri,
                Span = new Span(last.Span.End, last.Span.End),
                Text = ", " + interfaceName + cls.TypeParameterList,
                Reason = $"declare that the class implements {interfaceName}"
            };
        }

        // With no base list, the text goes after the primary constructor's parameters, else after
        // the type-parameter list so that "Foo<T> : IFoo<T>" stays valid, else after the name.
        int insertAt = cls.ParameterList?.Span.End ?? cls.TypeParameterList?.Span.End ?? cls.Identifier.Span.End;
        return new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Span(insertAt, insertAt),
            Text = " : " + interfaceName + cls.TypeParameterList,
            Reason = $"declare that the class implements {interfaceName}"
        };
    }

    // --- helpers ---------------------------------------------------------------

    /// <summary>
    /// Reuse the copyright header a sibling in the target folder already carries, with
    /// the file name swapped, so the new file matches the folder.
    /// </summary>
    private static string HeaderFromNeighbour(string directory, string fileName, string eol)
    {
        if (!Directory.Exists(directory)) return string.Empty;

        // Only the first five .cs files in enumeration order are examined. A file that cannot be
        // read is skipped rather than failing the plan.
        foreach (var neighbour in Directory.EnumerateFiles(directory, "*.cs").Take(5))
        {
            string neighbourText;
            try { neighbourText = File.ReadAllText(neighbour); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            // The root's leading trivia is everything before the first token: the comment block at
            // the top of the file.
            var leading = CSharpSyntaxTree.ParseText(neighbourText).GetRoot().GetLeadingTrivia().ToFullString();
            if (!leading.Contains("<copyright", StringComparison.OrdinalIgnoreCase)) continue;

            // Every file="..." attribute in the header is rewritten to the new file's name. Other
            // text is kept verbatim.
            string header = Regex.Replace(leading, "file=\"[^\"]*\"", "file=\"" + fileName + "\"");
            // Ending the header with the line ending keeps the namespace declaration on its own
            // line.
            return header.EndsWith(eol, StringComparison.Ordinal) ? header : header + eol;
        }
        return string.Empty;
    }

    /// <summary>The namespace a sibling in this exact folder declares, if one does.</summary>
    private static string? NamespaceForDirectory(DeclarationIndex index, string directory) =>
        index.All()
            .Where(r => string.Equals(Path.GetDirectoryName(r.FilePath), directory, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Namespace)
            .FirstOrDefault(n => !string.IsNullOrEmpty(n));

    /// <summary>A node's documentation comment as trimmed raw lines.</summary>
    private static List<string>? DocLines(SyntaxNode node, string text)
    {
        foreach (var trivia in node.GetLeadingTrivia())
        {
            if (trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia) ||
                trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))
            {
                var span = trivia.FullSpan;
                // The doc comment is sliced from the original text by full span, then split on
                // normalized line feeds. Each line is trimmed, so the old indentation is dropped
                // before re-indenting. Empty lines are removed, and the lines are rejoined later
                // with the detected line ending.
                return text[span.Start..span.End]
                    .Replace("\r\n", "\n").Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0)
                    .ToList();
            }
        }
        // Null means there is no doc comment, so the caller writes none.
        return null;
    }

    private static string NamespaceOf(SyntaxNode node)
    {
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
            if (parent is BaseNamespaceDeclarationSyntax ns) return ns.Name.ToString();
        return string.Empty;
    }

    private static string FilePathOf(string uri) =>
        uri.StartsWith("file:", StringComparison.Ordinal) ? new Uri(uri).LocalPath : uri;

    /// <summary>
    /// A refusal always carries the preconditions gathered so far, so the failing one is the last
    /// entry. It has no edits.
    /// </summary>
    private static RefactorPlan Refuse(string uri, List<PreconditionResult> preconditions,
        List<PlanWarning> warnings, FileSnapshot snapshot) =>
        new(Id, "Extract interface", "unavailable", 1, "multiFile",
            preconditions, Array.Empty<EditOp>(), warnings, [snapshot], null);
}
