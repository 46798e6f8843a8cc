/*
 * Finds the directory where the interfaces of a class's neighbouring classes are declared. It
 * takes every class in the implementation file's directory and keeps each base type whose name
 * looks like an interface and resolves in the DeclarationIndex to an interface declared elsewhere.
 * It counts hits per directory, ignoring case, and returns the directory with the highest count
 * along with one sample pairing.
 */
namespace Torvelia.Engine.Tier1;

/// <summary>
/// Where a sibling interface really lives, learnt from the interfaces that neighbouring
/// classes already implement.
/// </summary>
public sealed record InterfaceLayout(string TargetDirectory, string Evidence, int Support)
{
    /// <summary>
    /// The directory most interfaces of this class's sibling classes live in, or null when
    /// no such interface lives outside the class's own directory.
    /// </summary>
    public static InterfaceLayout Learn(DeclarationIndex index, string implementationPath, string workspaceRoot)
    {
        var directory = Path.GetDirectoryName(implementationPath);
        if (directory is null)
        {
            return null;
        }

        var support = new Dictionary<string, (int Count, string Evidence)>(StringComparer.OrdinalIgnoreCase);
        foreach (var sibling in SiblingClasses(index, directory))
        {
            foreach (var baseName in sibling.BaseTypes)
            {
                if (!LooksLikeInterface(baseName))
                {
                    continue;
                }

                var declaration = index.Find(StripGenericArity(baseName)).FirstOrDefault(d => d.Kind == TypeKind.Interface);
                var interfaceDirectory = declaration is null ? null : Path.GetDirectoryName(declaration.FilePath);
                // Interfaces that can't be resolved, or that sit beside the class, are skipped
                // because they give no evidence of a separate location.
                if (interfaceDirectory is null || string.Equals(interfaceDirectory, directory, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var current = support.TryGetValue(interfaceDirectory, out var existing) ? existing : (Count: 0, Evidence: string.Empty);
                // The count grows by one, but Evidence is overwritten each time, so it names the
                // last sibling seen for that directory.
                support[interfaceDirectory] = (current.Count + 1, $"{sibling.Name} -> {Path.GetFileName(declaration.FilePath)}");
            }
        }

        if (support.Count == 0)
        {
            return null;
        }

        // Here Count decides the winner, and Evidence merely describes it.
        var best = support.OrderByDescending(v => v.Value.Count).First();
        return new InterfaceLayout(best.Key, best.Value.Evidence, best.Value.Count);
    }

    private static IEnumerable<TypeDeclarationRecord> SiblingClasses(DeclarationIndex index, string directory)
    {
        foreach (var declaration in index.All())
        {
            if (declaration.Kind != TypeKind.Class)
            {
                continue;
            }

            // The comparison ignores case, matching the directory test in Learn.
            var declarationDirectory = Path.GetDirectoryName(declaration.FilePath);
            if (declarationDirectory is not null && string.Equals(declarationDirectory, directory, StringComparison.OrdinalIgnoreCase))
            {
                yield return declaration;
            }
        }
    }

    /// <summary>
    /// For example, "IService" matches, but "Item" fails because its second letter is lowercase.
    /// </summary>
    private static bool LooksLikeInterface(string name)
        => name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]);

    private static string StripGenericArity(string name)
    {
        var angle = name.IndexOf('<');
        // For example, "IRepo<T>" becomes "IRepo", so the index lookup uses the bare name.
        return angle < 0 ? name : name[..angle];
    }
}
