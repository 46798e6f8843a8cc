/*
 * Tests ExtractInterface.Execute, which plans a new interface file from the public instance
 * members of the class at the caret. It also adds that interface to the class's base list. Each
 * test writes files into a temporary Workspace, because the new file's folder, namespace and
 * header follow files already there. The tests then check the created file and the applied class
 * text, or the refused precondition.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class ExtractInterfaceTests
{
    [Fact]
    public void Creates_the_interface_where_the_neighbours_keep_theirs_and_implements_it()
    {
        using var ws = new Workspace();
        // IClock sits in App/Contracts while its implementation Clock sits in App/Services, so
        // IOrderService is expected in App/Contracts under that namespace.
        ws.Write("App/Contracts/IClock.cs", "namespace App.Contracts\n{\n    public interface IClock { }\n}\n");
        ws.Write("App/Services/Clock.cs", "namespace App.Services\n{\n    public class Clock : IClock { }\n}\n");
        // Only Place and Name qualify. Helper is static and Hidden is private, so both are left
        // out. Name's private setter is dropped, leaving get alone, and the class and member docs
        // carry over.
        const string text = """
            namespace App.Services
            {
                /// <summary>Places orders.</summary>
                public class OrderService
                {
                    /// <summary>Places one.</summary>
                    public int Place(int count) => count;

                    public string Name { get; private set; }

                    public static void Helper() { }

                    private void Hidden() { }
                }
            }

            """;
        var uri = Plans.Uri(ws.Write("App/Services/OrderService.cs", text));

        var plan = ExtractInterface.Execute(uri, text, 1, text.IndexOf("Place("), ws.Root, null, new CsharpConventions());

        var created = Plans.CreatedFile(plan);
        Assert.Equal(Plans.Uri(Path.Combine(ws.Root, "App/Contracts/IOrderService.cs")), created.Uri);
        Assert.Equal("""
            namespace App.Contracts
            {
                /// <summary>Places orders.</summary>
                public interface IOrderService
                {
                    /// <summary>Places one.</summary>
                    int Place(int count);

                    string Name { get; }
                }
            }

            """, created.Text);
        // The class had no base list, so one is opened with the interface.
        Assert.Contains("public class OrderService : IOrderService\n", Plans.Apply(plan, uri, text));
    }

    [Fact]
    public void Follows_the_class_line_ending_and_tab_indent_the_namespace_style_and_the_folder_header()
    {
        using var ws = new Workspace();
        ws.Write("Lib/Other.cs", "// <copyright file=\"Other.cs\" company=\"Acme\">\r\n// </copyright>\r\nnamespace Lib;\r\n\r\npublic class Other { }\r\n");
        const string text = "namespace Lib;\r\n\r\npublic class Widget : Base\r\n{\r\n\tpublic void Run(int times) { }\r\n}\r\n";
        var uri = Plans.Uri(ws.Write("Lib/Widget.cs", text));

        // The requested name "IRunner " has a trailing space, which the expected file name and
        // declaration do not keep.
        var plan = ExtractInterface.Execute(uri, text, 1, text.IndexOf("Run"), ws.Root, "IRunner ",
            new CsharpConventions { NamespaceStyle = "fileScoped" });

        var created = Plans.CreatedFile(plan);
        Assert.EndsWith("/Lib/IRunner.cs", created.Uri);
        // The class text uses CRLF, so the created file is marked crlf. Its tab indent also comes
        // from the class.
        Assert.Equal("crlf", created.Eol);
        Assert.Equal("// <copyright file=\"IRunner.cs\" company=\"Acme\">\r\n// </copyright>\r\nnamespace Lib;\r\n\r\n"
            + "public interface IRunner\r\n{\r\n\tvoid Run(int times);\r\n}\r\n", created.Text);
        // Widget already derives from Base, so IRunner is appended after a comma.
        Assert.Contains("public class Widget : Base, IRunner\r\n", Plans.Apply(plan, uri, text));
    }

    [Fact]
    public void Carries_the_usings_type_parameters_and_public_accessors_of_a_global_class_with_a_primary_constructor()
    {
        using var ws = new Workspace();
        // The type parameter and where clause go to both class and interface, while the primary
        // constructor's parameters stay on the class. The internal setter is dropped, leaving get
        // alone.
        const string text = "using System.Collections.Generic;\n\npublic class Cache<T>(int size) where T : class\n{\n    public IList<T> Items { get; internal set; }\n}\n";
        var uri = Plans.Uri(ws.Write("Cache.cs", text));

        var plan = ExtractInterface.Execute(uri, text, 1, text.IndexOf("Items"), ws.Root, null, new CsharpConventions());

        Assert.Equal("using System.Collections.Generic;\n\npublic interface ICache<T> where T : class\n{\n    IList<T> Items { get; }\n}\n",
            Plans.CreatedFile(plan).Text);
        // The base list goes between the primary constructor's parameters and the where clause.
        Assert.Contains("public class Cache<T>(int size) : ICache<T> where T : class\n", Plans.Apply(plan, uri, text));
    }

    /// <summary>
    /// hasPublicMembers fails because private, static and override members do not count.
    /// notAlreadyImplemented fails because Widget already lists IWidget. targetDoesNotExist fails
    /// because Lib/IWidget.cs, written below, occupies the target path.
    /// </summary>
    [Theory]
    [InlineData("class Widget { public void Run() { }", "noSyntaxErrors")]
    [InlineData("class Widget { public void Run() { } }\nstruct Point { }", "insideClass")]
    [InlineData("class Widget { private void Run() { } public static void Go() { } public override string ToString() => \"\"; }", "hasPublicMembers")]
    [InlineData("class Widget : IWidget { public void Run() { } }", "notAlreadyImplemented")]
    [InlineData("class Widget { public void Run() { } }", "targetDoesNotExist")]
    public void Refuses(string text, string failedPrecondition)
    {
        using var ws = new Workspace();
        ws.Write("Lib/IWidget.cs", "interface IWidget { }");
        var uri = Plans.Uri(ws.Write("Lib/Widget.cs", text));

        var plan = ExtractInterface.Execute(uri, text, 1, text.Length - 2, ws.Root, null, new CsharpConventions());

        Plans.AssertRefused(plan, failedPrecondition);
    }
}
