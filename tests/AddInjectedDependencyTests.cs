/*
 * Checks that adding an injected dependency writes the using, the readonly field, the constructor
 * parameter and its assignment in the style the class already shows. It also checks that the
 * refactoring refuses when a precondition fails. Each case runs AddInjectedDependency.Execute on
 * in-memory text with a caret offset. It then either applies the plan with Plans.Apply and
 * compares the whole resulting text, or passes the plan to Plans.AssertRefused with the id of the
 * precondition expected to fail.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class AddInjectedDependencyTests
{
    /// <summary>
    /// The same uri goes to Execute and to Plans.Apply, so the plan's edits are looked up under the
    /// file they were made for.
    /// </summary>
    private const string Uri = "file:///src/OrderService.cs";

    [Fact]
    public void Adds_the_using_field_parameter_and_assignment_the_way_the_class_does()
    {
        // The class's only private field is named with an underscore and assigned without this.,
        // so the expected output names the new field _orderRepository and assigns it bare. The
        // file has no usings, so using App.Data; and a blank line go above the block-scoped
        // namespace.
        const string text = """
            namespace App.Services
            {
                public class OrderService
                {
                    private readonly IClock _clock;

                    public OrderService(IClock clock)
                    {
                        _clock = clock;
                    }
                }
            }
            """;

        // The caret is on the first _clock, inside the class; App.Data is the namespace the
        // service type needs imported.
        var plan = AddInjectedDependency.Execute(Uri, text, 1, text.IndexOf("_clock"), "IOrderRepository", "App.Data", null, new CsharpConventions());

        // The new field follows the last field, and the new parameter and assignment follow the
        // existing ones.
        Assert.Equal("""
            using App.Data;

            namespace App.Services
            {
                public class OrderService
                {
                    private readonly IClock _clock;
                    private readonly IOrderRepository _orderRepository;

                    public OrderService(IClock clock, IOrderRepository orderRepository)
                    {
                        _clock = clock;
                        _orderRepository = orderRepository;
                    }
                }
            }
            """, Plans.Apply(plan, Uri, text));
    }

    public static TheoryData<string, string, string, string, CsharpConventions> Styles => new()
    {
        {
            // Documented fields assigned with this., a documented constructor, a file-scoped
            // namespace, a generic service type and a namespace the file already sits in.
            """
            namespace App.Services;

            public class OrderService
            {
                /// <summary>The clock.</summary>
                private readonly IClock clock;

                /// <summary>Creates it.</summary>
                /// <param name="clock">The clock.</param>
                public OrderService(IClock clock)
                {
                    this.clock = clock;
                }
            }
            """,
            "IRepository<Order>",
            "App",
            """
            namespace App.Services;

            public class OrderService
            {
                /// <summary>The clock.</summary>
                private readonly IClock clock;
                /// <summary>The repository.</summary>
                private readonly IRepository<Order> repository;

                /// <summary>Creates it.</summary>
                /// <param name="clock">The clock.</param>
                /// <param name="repository">The repository.</param>
                public OrderService(IClock clock, IRepository<Order> repository)
                {
                    this.clock = clock;
                    this.repository = repository;
                }
            }
            """,
            new CsharpConventions()
        },
        {
            // CRLF, tabs, a constructor with one parameter a line, a class with no fields (so the
            // settings decide the naming) and a file that has other usings.
            "using System;\r\n\r\nnamespace App.Services\r\n{\r\n\tpublic class OrderService\r\n\t{\r\n"
                + "\t\tpublic OrderService(\r\n\t\t\tIClock clock,\r\n\t\t\tILogger<OrderService> logger)\r\n\t\t{\r\n\t\t}\r\n\t}\r\n}\r\n",
            "IOrderRepository",
            "App.Data",
            "using System;\r\nusing App.Data;\r\n\r\nnamespace App.Services\r\n{\r\n\tpublic class OrderService\r\n\t{\r\n"
                + "\r\n\t\tprivate readonly IOrderRepository _orderRepository;\r\n"
                + "\t\tpublic OrderService(\r\n\t\t\tIClock clock,\r\n\t\t\tILogger<OrderService> logger,\r\n\t\t\tIOrderRepository orderRepository)\r\n"
                + "\t\t{\r\n\t\t\t_orderRepository = orderRepository;\r\n\t\t}\r\n\t}\r\n}\r\n",
            new CsharpConventions
            {
                MemberAccess = new MemberAccessStyle { ThisPrefix = false, FieldNaming = "_camelCase" },
                XmlDocs = new XmlDocStyle { DocumentPrivateFields = false },
            }
        },
    };

    [Theory]
    [MemberData(nameof(Styles))]
    public void Follows_the_class_style(string text, string serviceType, string serviceNamespace, string expected, CsharpConventions config)
    {
        // IndexOf("OrderService(") lands on the constructor, because the class header has no
        // parenthesis after the name.
        var plan = AddInjectedDependency.Execute(Uri, text, 1, text.IndexOf("OrderService("), serviceType, serviceNamespace, null, config);

        // The whole text is compared, so every CRLF and tab in the second row must come out
        // unchanged.
        Assert.Equal(expected, Plans.Apply(plan, Uri, text));
    }

    /// <summary>
    /// The rows fail as follows: an unclosed brace fails noSyntaxErrors, and a caret inside a
    /// struct fails insideClass. Zero or two constructors fail singleConstructor. A field already
    /// of type IOrderRepository fails notAlreadyInjected. A new C() inside the class fails
    /// noManualConstruction. An expression-bodied constructor fails constructorHasBody.
    /// </summary>
    [Theory]
    [InlineData("class C { C() { } ", "noSyntaxErrors")]
    [InlineData("class C { C() { } }\nstruct S { }", "insideClass")]
    [InlineData("class C { void M() { } }", "singleConstructor")]
    [InlineData("class C { C() { } C(int a) { } }", "singleConstructor")]
    [InlineData("class C { private readonly IOrderRepository repo; C() { } }", "notAlreadyInjected")]
    [InlineData("class C { C() { } static C Make() => new C(); }", "noManualConstruction")]
    [InlineData("class C { int a; C() => a = 1; }", "constructorHasBody")]
    public void Refuses(string text, string failedPrecondition)
    {
        // text.Length - 2 puts the caret just before the final character. That is inside class C
        // in every row except the second, where it falls inside struct S.
        var plan = AddInjectedDependency.Execute(Uri, text, 1, text.Length - 2, "IOrderRepository", null, null, new CsharpConventions());

        Plans.AssertRefused(plan, failedPrecondition);
    }
}
