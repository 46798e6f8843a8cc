using System.Text.Json.Serialization;
namespace Torvelia.Protocol;

/// <summary>The project's resolved C# conventions — the synthesis target.</summary>
public sealed record CsharpConventions
{
    /// <summary>
    /// With no values set, a project gets UTF-8, CRLF, four-space indent and block namespaces.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string Encoding { get; init; } = "utf-8";
    public string Eol { get; init; } = "crlf";          // "crlf" | "lf"
    public IndentStyle Indent { get; init; } = new();
    /// <summary>Namespace decl style: "block" (namespace X { }) / "fileScoped" (namespace X;).</summary>
    public string NamespaceStyle { get; init; } = "block";
    public MemberAccessStyle MemberAccess { get; init; } = new();
    public XmlDocStyle XmlDocs { get; init; } = new();
}
public sealed record IndentStyle
{
    /// <summary>
    /// Only the exact string "tab" selects tabs, and Unit then ignores Size.
    /// </summary>
    public string Style { get; init; } = "space";       // "space" | "tab"
    public int Size { get; init; } = 4;
    /// <summary>
    /// Derived and kept out of JSON, so only Style and Size are serialized. Any other Style yields
    /// Size spaces, so 4 gives four spaces and a negative Size throws.
    /// </summary>
    [JsonIgnore] public string Unit => Style == "tab" ? "\t" : new string(' ', Size);
}
public sealed record MemberAccessStyle
{
    /// <summary>true → "this.X"; false → bare. Governs field/property access in methods.</summary>
    public bool ThisPrefix { get; init; } = true;
    /// <summary>Private-field naming: "camelCase" | "_camelCase".</summary>
    public string FieldNaming { get; init; } = "camelCase";
}
public sealed record XmlDocStyle
{
    /// <summary>Emit (placeholder) XML docs on extracted private fields.</summary>
    public bool DocumentPrivateFields { get; init; } = true;
    /// <summary>Duplicate interface member docs to implementations via inheritdoc.</summary>
    public bool DuplicateToImplementation { get; init; } = true;
    /// <summary>Summary used for a generated constructor: "{typeName}" placeholder.</summary>
    public string CtorSummary { get; init; } = "Initializes a new instance of the <see cref=\"{typeName}\"/> class.";
}
