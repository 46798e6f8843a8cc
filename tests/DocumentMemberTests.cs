/*
 * Tests DocumentMember, which adds an XML doc comment above the member at the caret. The comment
 * is copied from the implemented interface member when that member is documented in the workspace,
 * and a skeleton is written otherwise. It refuses when the text does not parse, the caret is not
 * on a member it documents, or the member already has docs.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class DocumentMemberTests
{
    [Fact]
    public void Copies_the_documentation_of_the_interface_member()
    {
        using var ws = new Workspace();
        ws.Write("App/IOrderService.cs", """
            public interface IOrderService
            {
                /// <summary>Places an order.</summary>
                /// <param name="count">How many.</param>
                int Place(int count);
            }
            """);
        // The class member has no docs of its own, while IOrderService, written above, documents
        // Place and its parameter.
        const string text = "public class OrderService : IOrderService\n{\n    public int Place(int count) => count;\n}\n";
        var uri = Plans.Uri(ws.Write("App/OrderService.cs", text));

        var plan = DocumentMember.Execute(uri, text, 1, text.IndexOf("Place"), ws.Root, new CsharpConventions());

        Assert.Equal("public class OrderService : IOrderService\n{\n    /// <summary>Places an order.</summary>\n"
            + "    /// <param name=\"count\">How many.</param>\n    public int Place(int count) => count;\n}\n", Plans.Apply(plan, uri, text));
    }

    [Theory]
    [InlineData("class Box : IBox\n{\n    public T Get<T>(int index) => default;\n}",
        "    /// <summary></summary>\n    /// <typeparam name=\"T\"></typeparam>\n    /// <param name=\"index\"></param>\n    /// <returns></returns>\n")]
    [InlineData("class Box\n{\n    public Box(int size) { }\n}",
        "    /// <summary>\n    /// Initializes a new instance of the <see cref=\"Box\"/> class.\n    /// </summary>\n    /// <param name=\"size\"></param>\n")]
    public void Writes_a_skeleton_when_no_interface_documents_the_member(string text, string expectedDoc)
    {
        using var ws = new Workspace();
        ws.Write("IBox.cs", "interface IBox { int Other(); }");
        var caret = text.IndexOf("public");

        var plan = DocumentMember.Execute("file:///Box.cs", text, 1, caret, ws.Root, new CsharpConventions());

        // caret - 4 backs up over the four-space indent, so the doc lands at the start of the
        // member's line, indented to match.
        Assert.Equal(text.Insert(caret - 4, expectedDoc), Plans.Apply(plan, "file:///Box.cs", text));
    }

    /// <summary>
    /// size is a field, which fails onMember. These calls pass null for the workspace root.
    /// </summary>
    [Theory]
    [InlineData("class Box { public void Run() { }", "Run", "noSyntaxErrors")]
    [InlineData("class Box { int size; public void Run() { } }", "size", "onMember")]
    [InlineData("class Box { /// <summary>Runs.</summary>\n public void Run() { } }", "Run", "notAlreadyDocumented")]
    public void Refuses(string text, string caretAt, string failedPrecondition)
    {
        var plan = DocumentMember.Execute("file:///Box.cs", text, 1, text.IndexOf(caretAt), null, new CsharpConventions());

        Plans.AssertRefused(plan, failedPrecondition);
    }
}
