/*
 * Builds a name-keyed index of the type declarations found by parsing the .cs files under a root
 * directory. It skips obj, bin and Migrations folders and .g.cs and .Designer.cs files. Build
 * reads and parses files in parallel and appends one record per declaration to a per-name list.
 * Each list is locked while it is written or enumerated. The finished index answers exact-name
 * lookups, base-list searches for implementations and full enumeration, and its records hold only
 * text taken from the source.
 */
using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Torvelia.Engine.Tier1;

/// <summary>
/// Index of every type declaration under a directory. Parsing is the only external input;
/// no Roslyn Workspace, no compilation.
/// </summary>
public sealed class DeclarationIndex
{
    /// <summary>
    /// The key is the simple identifier, compared ordinally and case-sensitively, so partial parts,
    /// nested types and same-named types from different namespaces all share one list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<TypeDeclarationRecord>> byName =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Counts every enumerated file, including files later skipped because they could not be read.
    /// </summary>
    public int FileCount { get; private init; }

    public static DeclarationIndex Build(string rootPath, CancellationToken cancellationToken = default)
    {
        string[] files = EnumerateSourceFiles(rootPath).ToArray();
        var index = new DeclarationIndex { FileCount = files.Length };
        Parallel.ForEach(files, new ParallelOptions { CancellationToken = cancellationToken }, file =>
        {
            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Unreadable files are dropped without a record. Other exceptions and cancellation
                // propagate out of Build.
                return;
            }

            SyntaxTree tree = CSharpSyntaxTree.ParseText(text, path: file, cancellationToken: cancellationToken);
            SyntaxNode root = tree.GetRoot(cancellationToken);
            // Descendants include nested types and enums, and each one gets its own record.
            foreach (BaseTypeDeclarationSyntax type in root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
            {
                string name = type.Identifier.Text;
                string ns = NamespaceOf(type);
                // Enums map to Other, and both record class and record struct map to Record.
                var kind = type.Kind() switch
                {
                    SyntaxKind.ClassDeclaration => TypeKind.Class,
                    SyntaxKind.InterfaceDeclaration => TypeKind.Interface,
                    SyntaxKind.StructDeclaration => TypeKind.Struct,
                    SyntaxKind.RecordDeclaration or SyntaxKind.RecordStructDeclaration => TypeKind.Record,
                    _ => TypeKind.Other,
                };
                var record = new TypeDeclarationRecord(name, ns, file, kind, BaseTypeNames(type));
                // A new name gets a fresh single-item list. An existing list is appended to under
                // its own lock, because other threads may be adding to it at the same time.
                index.byName.AddOrUpdate(record.Name, _ => [record], (_, list) =>
                {
                    lock (list) { list.Add(record); }
                    return list;
                });
            }
        });
        return index;
    }

    /// <summary>Declarations whose base list mentions <paramref name="interfaceName"/>, generic arity stripped.</summary>
    public IReadOnlyList<TypeDeclarationRecord> Implementations(string interfaceName)
    {
        // For example, "IHandler<Order>" becomes "IHandler" and then matches bases written as
        // "IHandler<Invoice>" or "IHandler".
        string bare = StripGenericArity(interfaceName);
        var result = new List<TypeDeclarationRecord>();
        foreach (List<TypeDeclarationRecord> list in byName.Values)
        {
            lock (list)
            {
                foreach (TypeDeclarationRecord declaration in list)
                {
                    // Interfaces and enums are skipped, so an interface that extends interfaceName
                    // is not returned.
                    if (declaration.Kind is not (TypeKind.Class or TypeKind.Struct or TypeKind.Record))
                    {
                        continue;
                    }
                    // The comparison is on base-list source text, so "Ns.IHandler" is compared
                    // exactly as written.
                    if (declaration.BaseTypes.Any(b => string.Equals(StripGenericArity(b), bare, StringComparison.Ordinal)))
                    {
                        result.Add(declaration);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The lookup is exact and case-sensitive, and an unknown name yields an empty array rather
    /// than null.
    /// </summary>
    public IReadOnlyList<TypeDeclarationRecord> Find(string typeName)
        => byName.TryGetValue(typeName, out List<TypeDeclarationRecord>? list)
            ? list
            : Array.Empty<TypeDeclarationRecord>();

    public IEnumerable<TypeDeclarationRecord> All()
    {
        foreach (List<TypeDeclarationRecord> list in byName.Values)
        {
            // The lock is held across each yield, so the caller's loop body runs while that list
            // is locked.
            lock (list)
            {
                foreach (TypeDeclarationRecord declaration in list)
                {
                    yield return declaration;
                }
            }
        }
    }

    private static IEnumerable<string> EnumerateSourceFiles(string rootPath)
    {
        if (!Directory.Exists(rootPath))
        {
            yield break;
        }
        // Exclusions match whole directory segments case-insensitively, so
        // ".../App/obj/Debug/X.cs" is skipped but ".../objects/X.cs" is kept.
        foreach (string file in Directory.EnumerateFiles(rootPath, "*.cs", SearchOption.AllDirectories))
        {
            // Skip build output, EF migrations and generated files.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || file.Contains($"{Path.DirectorySeparatorChar}Migrations{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".Designer.cs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            yield return file;
        }
    }

    private static string NamespaceOf(SyntaxNode node)
    {
        // Only the nearest enclosing namespace is used. For example, class C inside namespace A {
        // namespace B { ... } } records "B", and a type with no namespace records an empty string.
        for (SyntaxNode? current = node.Parent; current is not null; current = current.Parent)
        {
            if (current is BaseNamespaceDeclarationSyntax ns)
            {
                return ns.Name.ToString();
            }
        }
        return string.Empty;
    }

    private static IReadOnlyList<string> BaseTypeNames(BaseTypeDeclarationSyntax type)
        => type.BaseList?.Types.Select(t => t.Type.ToString()).ToArray() ?? Array.Empty<string>();

    private static string StripGenericArity(string name)
    {
        // Everything from the first '<' onward is cut off, so "Repo<Dictionary<K, V>>" becomes
        // "Repo".
        int idx = name.IndexOf('<');
        return idx < 0 ? name : name[..idx];
    }
}
