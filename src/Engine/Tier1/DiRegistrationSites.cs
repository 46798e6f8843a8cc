/*
 * Scans .cs files under a root for static methods whose first parameter type mentions
 * IServiceCollection and that contain two-type-argument AddScoped, AddTransient or AddSingleton
 * calls. For each such method it records the registrations, an insertion offset after the last
 * one, and the file's using directives. A substring pass over each file's raw text decides whether
 * the file is parsed at all. That same pass flags assembly-scanning markers and remembers the
 * first file that shows one. BestFor then chooses among the found methods by directory closeness
 * to a given implementation file.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Torvelia.Engine.Tier1;

/// <summary>
/// Discovers DI registration sites. Also reports whether the scanned tree uses assembly
/// scanning (<c>RegisterAssemblyTypes</c>/<c>AsImplementedInterfaces</c>/<c>Scan(</c>) as a conflicting
/// registration source, along with the first file that shows it.
/// </summary>
public sealed class DiRegistrationSites
{
    /// <summary>
    /// Methods appear in file-enumeration order, and within a file in source order.
    /// </summary>
    public required IReadOnlyList<RegistrationMethod> Methods { get; init; }
    public required bool UsesAssemblyScanning { get; init; }
    /// <summary>
    /// Holds the path of the first file, in enumeration order, that contains a scanning marker, and
    /// is null whenever UsesAssemblyScanning is false.
    /// </summary>
    public required string? ScanningEvidence { get; init; }

    public static DiRegistrationSites Discover(string rootPath, CancellationToken cancellationToken = default)
    {
        var methods = new List<RegistrationMethod>();
        bool usesScanning = false;
        string? scanningEvidence = null;

        foreach (string file in EnumerateCandidates(rootPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // These are ordinal, case-sensitive substring checks on raw text, so mentions inside
            // comments or strings count too. "Scan(" matches any identifier ending in Scan
            // followed by a parenthesis.
            bool textMentionsServices = text.Contains("IServiceCollection", StringComparison.Ordinal);
            bool textMentionsScanning = text.Contains("RegisterAssemblyTypes", StringComparison.Ordinal)
                || text.Contains("AsImplementedInterfaces", StringComparison.Ordinal)
                || text.Contains("Scan(", StringComparison.Ordinal);
            if (!textMentionsServices && !textMentionsScanning)
            {
                continue;
            }
            if (textMentionsScanning && !usesScanning)
            {
                usesScanning = true;
                scanningEvidence = file;
            }
            // A file that shows only scanning markers sets the flag but is never parsed.
            if (!textMentionsServices)
            {
                continue;
            }

            SyntaxTree tree = CSharpSyntaxTree.ParseText(text, path: file, cancellationToken: cancellationToken);
            SyntaxNode root = tree.GetRoot(cancellationToken);
            foreach (MethodDeclarationSyntax method in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
            {
                if (!method.Modifiers.Any(SyntaxKind.StaticKeyword))
                {
                    continue;
                }
                ParameterSyntax? first = method.ParameterList.Parameters.FirstOrDefault();
                // The type text only has to contain IServiceCollection, so qualified and nullable
                // spellings match. The this modifier of an extension method is not part of Type.
                if (first is null || !first.Type!.ToString().Contains("IServiceCollection", StringComparison.Ordinal))
                {
                    continue;
                }
                List<Registration> registrations = CollectRegistrations(method);
                // A method with no matching calls is left out entirely, so BestFor never returns
                // it.
                if (registrations.Count == 0)
                {
                    continue;
                }
                // InsertAfter is a character offset into this file's text. The usings are taken
                // from the whole file, not just from the method.
                methods.Add(new RegistrationMethod(
                    method.Identifier.Text,
                    file,
                    first.Identifier.Text,
                    registrations,
                    InsertAfter: LastRegistrationEnd(method),
                    ExistingUsings(root)));
            }
        }

        return new DiRegistrationSites
        {
            Methods = methods,
            UsesAssemblyScanning = usesScanning,
            ScanningEvidence = scanningEvidence,
        };
    }

    /// <summary>Best-fit registration method for a concrete implementation declaration (shared-prefix heuristic).</summary>
    public RegistrationMethod? BestFor(string implementationFilePath)
    {
        if (Methods.Count == 0)
        {
            return null;
        }
        string implDir = Path.GetDirectoryName(implementationFilePath) ?? string.Empty;
        // Ranking uses the shared prefix of directory paths, then the registration count;
        // remaining ties keep the earlier method because ordering is stable. For example, for the
        // implementation directory "/r/src/Orders/Handlers", a method in "/r/src/Orders" scores 13
        // and one in "/r/src/Web" scores 7.
        return Methods
            .OrderByDescending(m => SharedPrefixLength(Path.GetDirectoryName(m.FilePath) ?? string.Empty, implDir))
            .ThenByDescending(m => m.Registrations.Count)
            .First();
    }

    private static int SharedPrefixLength(string a, string b)
    {
        int length = Math.Min(a.Length, b.Length);
        int shared = 0;
        // The comparison is per character, not per path segment, so "/r/src/Ord" and
        // "/r/src/Orders" share 10 characters.
        while (shared < length && char.ToLowerInvariant(a[shared]) == char.ToLowerInvariant(b[shared]))
        {
            shared++;
        }
        return shared;
    }

    private static List<Registration> CollectRegistrations(MethodDeclarationSyntax method)
    {
        var result = new List<Registration>();
        // DescendantNodes also reaches calls inside lambdas and local functions within the method.
        foreach (InvocationExpressionSyntax invocation in method.DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            // Only receiver.Name<...>(...) calls count, so unqualified generic calls and
            // non-generic forms such as AddScoped(typeof(A), typeof(B)) are skipped.
            if (invocation.Expression is not MemberAccessExpressionSyntax memberAccess
                || memberAccess.Name is not GenericNameSyntax generic)
            {
                continue;
            }
            string callName = generic.Identifier.Text;
            if (callName is not ("AddScoped" or "AddTransient" or "AddSingleton"))
            {
                continue;
            }
            SeparatedSyntaxList<TypeSyntax> arguments = generic.TypeArgumentList.Arguments;
            // Single-type-argument forms such as AddSingleton<T>() are ignored.
            if (arguments.Count != 2)
            {
                continue;
            }
            // Chained calls such as services.AddScoped<A, B>().AddScoped<C, D>(); share one
            // statement, so both get the same StatementEnd.
            result.Add(new Registration(
                ServiceType: arguments[0].ToString(),
                ImplementationType: arguments[1].ToString(),
                Lifetime: callName,
                StatementEnd: Statement(invocation)?.Span.End ?? invocation.Span.End));
        }
        return result;
    }

    private static int LastRegistrationEnd(MethodDeclarationSyntax method)
    {
        // The registrations are collected again here, so this result agrees with the list that
        // CollectRegistrations returns.
        List<Registration> registrations = CollectRegistrations(method);
        return registrations.Count > 0
            ? registrations.Max(r => r.StatementEnd)
            : method.Body?.OpenBraceToken.Span.End ?? method.Span.End;
    }

    private static StatementSyntax? Statement(SyntaxNode node)
    {
        // The search starts at the node itself and returns the nearest enclosing statement.
        for (SyntaxNode? current = node; current is not null; current = current.Parent)
        {
            if (current is StatementSyntax statement)
            {
                return statement;
            }
        }
        return null;
    }

    private static IReadOnlyList<UsingRecord> ExistingUsings(SyntaxNode root)
    {
        var list = new List<UsingRecord>();
        if (root is CompilationUnitSyntax unit)
        {
            Add(unit.Usings);
            // Only namespaces declared directly in the compilation unit are searched, whether
            // block or file-scoped. Usings in nested namespaces are not collected.
            foreach (BaseNamespaceDeclarationSyntax ns in unit.Members.OfType<BaseNamespaceDeclarationSyntax>())
            {
                Add(ns.Usings);
            }
        }
        return list;

        void Add(SyntaxList<UsingDirectiveSyntax> usings)
        {
            foreach (UsingDirectiveSyntax u in usings)
            {
                // Only the target name and span are kept, without any static or alias marker.
                // Directives with no Name are skipped.
                if (u.Name is not null)
                {
                    list.Add(new UsingRecord(u.Name.ToString(), u.SpanStart, u.Span.End));
                }
            }
        }
    }

    private static IEnumerable<string> EnumerateCandidates(string rootPath)
    {
        if (!Directory.Exists(rootPath))
        {
            yield break;
        }
        foreach (string file in Directory.EnumerateFiles(rootPath, "*.cs", SearchOption.AllDirectories))
        {
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            yield return file;
        }
    }
}
