using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Engine.Conventions;
using Torvelia.Engine.Tier1;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

/// <summary>
/// Register a service implementation in the project's own registration code
/// (<c>cs.registerInDi</c>).
///
/// Two decisions are made in code rather than left to guess:
///
/// <list type="number">
///   <item><description>
///     <b>Which interface is the service type.</b> The class must implement exactly one
///     interface. Guessing wrong registers the class under the wrong key and nothing
///     fails until runtime.
///   </description></item>
///   <item><description>
///     <b>Which registration method receives it.</b> A solution usually has one
///     (<c>AddServices</c>) but it may have several; the one that fits the class's
///     file is chosen.
///   </description></item>
/// </list>
///
/// If the interface is ambiguous or no registration method is found, the preconditions
/// say so and the tool refuses.
/// </summary>
public static class RegisterInDi
{
    public const string Id = "cs.registerInDi";

    public static RefactorPlan Execute(
        string uri, string text, int version, int caret,
        string workspaceRoot, CsharpConventions? config)
    {
        var pre = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = (CompilationUnitSyntax)tree.GetRoot();

        // Only Error diagnostics block the action; warnings do not.
        var clean = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        pre.Add(new PreconditionResult("noSyntaxErrors",
            "The file parses without syntax errors", clean,
            clean ? null : "The file has syntax errors, so every offset here would be a guess. Fix them first.",
            null));
        // Every refusal still returns the preconditions gathered so far, so the caller can show
        // which check failed.
        if (!clean) return Refuse(uri, pre, warnings, snapshot);

        // ── The class at the caret, and its interfaces ─────────────────────────
        var cls = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
            .Where(c => c.Span.Contains(caret))
            .OrderByDescending(c => c.SpanStart)
            .FirstOrDefault();

        // Only base types shaped like an interface name count: "I" followed by an uppercase
        // letter, so IFoo counts but Item and a base class named Index do not. Generic arguments
        // stay in the text, e.g. "IRepo<User>".
        var interfaces = cls?.BaseList?.Types
            .Select(t => t.Type.ToString())
            .Where(n => n.StartsWith("I", StringComparison.Ordinal) && n.Length > 1 && char.IsUpper(n[1]))
            .ToList() ?? new List<string>();

        pre.Add(new PreconditionResult("implementsOneInterface",
            "The class implements exactly one interface",
            cls is not null && interfaces.Count == 1,
            cls is null ? "Place the caret inside the class you want to register."
            : interfaces.Count switch
            {
                0 => $"{cls.Identifier.Text} does not implement an interface, so there is no service type to register it as.",
                1 => null,
                _ => $"{cls.Identifier.Text} implements {string.Join(", ", interfaces)} — " +
                     "which one it should be registered as is a decision, not a default.",
            },
            null));

        // The cls null check is repeated so the compiler knows cls is non-null below.
        if (cls is null || interfaces.Count != 1) return Refuse(uri, pre, warnings, snapshot);

        var serviceType = interfaces[0];
        var implementationType = cls.Identifier.Text;

        // ── Where the registrations live ───────────────────────────────────────
        var sites = DiRegistrationSites.Discover(workspaceRoot);

        // Scanning alone causes a refusal; a solution that scans and also has explicit
        // registration methods still gets an edit.
        if (sites.UsesAssemblyScanning && sites.Methods.Count == 0)
        {
            pre.Add(new PreconditionResult("manualRegistration",
                "The solution registers services explicitly",
                Passed: false,
                $"This solution registers services by scanning assemblies ({Path.GetFileName(sites.ScanningEvidence)}), " +
                    $"so {implementationType} is already picked up automatically. Adding a line here would be noise.",
                null));
            return Refuse(uri, pre, warnings, snapshot);
        }

        // The local path is passed so the registration method nearest the class's file can be
        // chosen.
        var method = sites.BestFor(FilePathOf(uri));

        pre.Add(new PreconditionResult("foundRegistrationMethod",
            "A service-registration method was found",
            method is not null,
            method is null ? "No static method taking an IServiceCollection and registering services was found in this workspace." : null,
            null));

        if (method is null) return Refuse(uri, pre, warnings, snapshot);

        // ── Already registered? ────────────────────────────────────────────────
        var existing = method.Registrations.FirstOrDefault(r =>
            r.ServiceType == serviceType && r.ImplementationType == implementationType);

        pre.Add(new PreconditionResult("notAlreadyRegistered",
            $"{serviceType} -> {implementationType} is not already registered",
            existing is null,
            existing is null ? null : $"{method.Name} already registers {serviceType} with {implementationType}.", null));
        // An exact duplicate is refused, while the same service with a different implementation
        // only produces the warning below.
        if (existing is not null) return Refuse(uri, pre, warnings, snapshot);

        // Registering a SECOND implementation of a service the app already resolves is
        // legitimate (it makes IEnumerable<IPlugin> injection see both) but it is
        // RARELY what was meant, and it is not something generated code can judge. Flag
        // it; do not refuse.
        var alreadyRegistered = method.Registrations.Where(r => r.ServiceType == serviceType).ToList();
        if (alreadyRegistered.Count > 0)
        {
            warnings.Add(new PlanWarning(
                $"{serviceType} is already registered with {string.Join(", ", alreadyRegistered.Select(r => r.ImplementationType))}. " +
                $"Adding another registration makes {implementationType} the one that plain {serviceType} injection resolves to, " +
                $"and changes the element count for IEnumerable<{serviceType}> injection. Review before applying."));
        }

        // The new line reuses the lifetime seen most often in this method; on a tie, GroupBy keeps
        // first-seen order and the stable sort picks the lifetime that appears first. First()
        // throws if Registrations is empty.
        var lifetime = method.Registrations
            .GroupBy(r => r.Lifetime)
            .OrderByDescending(g => g.Count())
            .First().Key;

        // ── The edit ───────────────────────────────────────────────────────────
        var fileText = File.ReadAllText(method.FilePath);
        // Line endings follow the registration file, not the edited file; any "\r\n" anywhere
        // makes the inserted line use CRLF.
        var nl = fileText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        // Match the indent of the last existing registration.
        var indent = IndentAt(fileText, method.InsertAfter);

        // The edit targets the registration file, which can differ from the file under the caret,
        // so the plan requires the multiFile capability.
        var fileUri = new Uri(method.FilePath).AbsoluteUri;

        var edits = new List<EditOp>
        {
            new()
            {
                // A replace over an empty span at InsertAfter is a pure insertion after the last
                // registration.
                Op = "replace", Uri = fileUri,
                Span = new Span(method.InsertAfter, method.InsertAfter),
                Text = $"{nl}{indent}{method.ServicesParameterName}.{lifetime}<{serviceType}, {implementationType}>();",
                Reason = $"register {serviceType} in {method.Name}",
            },
        };

        // The registration file is parsed so usings can be added next to its own usings, not the
        // caret file's.
        var methodTree = CSharpSyntaxTree.ParseText(fileText);
        var methodRoot = (CompilationUnitSyntax)methodTree.GetRoot();

        // The implementer's namespace, and the interface's namespace if the file uses
        // one — both are needed in the registration file and neither is guaranteed to
        // already be there.
        foreach (var ns in NamespacesToImport(root, cls, serviceType, implementationType))
        {
            var add = UsingInserter.Insert(methodRoot, fileText, ns, nl, fileUri);
            // Insert returns null when nothing needs adding, and no edit is emitted in that case.
            if (add is not null) edits.Add(add);
        }

        return new RefactorPlan(Id, $"Register {serviceType} in {method.Name}",
            warnings.Count > 0 ? "availableWithWarnings" : "available", Tier: 1, Scope: "multiFile",
            Preconditions: pre, Ops: edits, Warnings: warnings,
            Snapshots: new[] { snapshot }, PredictedChangedLines: edits.Count,
            Reveal: new[]
            {
                new EditLocation(fileUri, new Span(method.InsertAfter, method.InsertAfter)),
            });
    }

    private static IEnumerable<string> NamespacesToImport(
        CompilationUnitSyntax root, ClassDeclarationSyntax cls, string serviceType, string implementationType)
    {
        // The implementer's own namespace — the registration file usually does not
        // import it.
        var implNamespace = NamespaceOf(cls);
        // A class in no namespace yields an empty string and nothing is imported for it.
        if (!string.IsNullOrEmpty(implNamespace)) yield return implNamespace;

        // The interface's namespace, guessed from the file's existing usings that end
        // in a segment derived from the interface name.
        var bare = serviceType.Split('<')[0];
        var ifaceNamespace = root.Usings
            .Select(u => u.Name?.ToString())
            .Where(n => n is not null).Select(n => n!)
            .FirstOrDefault(n => n.EndsWith("." + TrailingSegmentGuess(bare), StringComparison.Ordinal));
        if (ifaceNamespace is not null) yield return ifaceNamespace;

        _ = implementationType;
    }

    private static string TrailingSegmentGuess(string interfaceName)
    {
        // The interface name with the I and a common role suffix dropped, pluralised
        // the way folders usually are. It only seeds the lookup — a FALSE match just
        // means an interface whose namespace is already imported gets a duplicate
        // using, which is harmless.
        var core = interfaceName.StartsWith("I", StringComparison.Ordinal) ? interfaceName[1..] : interfaceName;
        var stem = core.EndsWith("Service", StringComparison.Ordinal) ? core[..^"Service".Length]
                 : core.EndsWith("Repository", StringComparison.Ordinal) ? core[..^"Repository".Length]
                 : core.EndsWith("Client", StringComparison.Ordinal) ? core[..^"Client".Length]
                 : core.EndsWith("Provider", StringComparison.Ordinal) ? core[..^"Provider".Length]
                 : core.EndsWith("Handler", StringComparison.Ordinal) ? core[..^"Handler".Length]
                 : core;
        // The stem is pluralised unless it already ends in "s". Example: IOrderService becomes
        // "Order", then "Orders", matching a using ending in ".Orders".
        return stem.EndsWith("s", StringComparison.Ordinal) ? stem : stem + "s";
    }

    private static string NamespaceOf(SyntaxNode node)
    {
        for (var n = node.Parent; n is not null; n = n.Parent)
        {
            // The nearest enclosing namespace wins and is returned as written; outer namespaces
            // are not joined to it.
            if (n is BaseNamespaceDeclarationSyntax ns) return ns.Name.ToString();
        }
        return string.Empty;
    }

    private static string IndentAt(string text, int offset)
    {
        // LastIndexOf searches backward from offset-1, so an offset at a line start still yields
        // that line's indent. Example: "a\n    x" with offset 6 gives lineStart 2 and indent "
        // ". Clamping keeps an offset of 0 or past the end in range.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, Math.Min(offset, text.Length) - 1)) + 1;
        var i = lineStart;
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
        return text[lineStart..i];
    }

    private static string FilePathOf(string uri) =>
        uri.StartsWith("file:", StringComparison.Ordinal) ? new Uri(uri).LocalPath : uri;

    private static RefactorPlan Refuse(string uri, List<PreconditionResult> pre,
        List<PlanWarning> warnings, FileSnapshot snapshot) =>
        new(Id, "Register in DI", "unavailable", 1, "multiFile", pre,
            Array.Empty<EditOp>(), warnings, new[] { snapshot });
}
