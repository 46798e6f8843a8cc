/*
 * Tests cloning a versioned controller into the next version's folder, inside a temporary
 * Workspace. The Clone helper writes the controller file and runs CloneControllerVersion.Execute
 * on its uri and text with ws.Root. The tests then read the created file, the warnings or the
 * refused precondition from the plan.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class CloneControllerVersionTests
{
    /// <summary>
    /// The version appears in the using, the namespace, the route and the V1-prefixed type names.
    /// With every V2 type present, the expected clone is this text with V1 and v1 replaced by V2
    /// and v2.
    /// </summary>
    private const string Controller = """
        using App.Models.V1;

        namespace App.Controllers.V1
        {
            [Route("api/v1/orders")]
            public class OrdersController : ControllerBase
            {
                public V1OrderDto Get(V1Filter filter) => new V1OrderDto();
            }
        }
        """;

    /// <summary>
    /// The file is written first so that Execute gets a real uri under the workspace root.
    /// </summary>
    private static RefactorPlan Clone(Workspace ws, string relativePath, string text) =>
        CloneControllerVersion.Execute(Plans.Uri(ws.Write(relativePath, text)), text, 1, ws.Root, new CsharpConventions());

    [Fact]
    public void Creates_the_next_version_with_namespace_usings_routes_and_indexed_types_moved()
    {
        using var ws = new Workspace();
        // Both V2 model types exist, so each V1 type has a counterpart and is renamed.
        ws.Write("App/Models/V2/V2OrderDto.cs", "namespace App.Models.V2 { public class V2OrderDto { } }");
        ws.Write("App/Models/V2/V2Filter.cs", "namespace App.Models.V2 { public class V2Filter { } }");

        var plan = Clone(ws, "App/Controllers/V1/OrdersController.cs", Controller);

        var created = Plans.CreatedFile(plan);
        Assert.Equal(Plans.Uri(Path.Combine(ws.Root, "App/Controllers/V2/OrdersController.cs")), created.Uri);
        Assert.Equal(Controller.Replace("V1", "V2").Replace("v1", "v2"), created.Text);
    }

    [Fact]
    public void Warns_of_types_left_at_the_old_version_and_of_a_route_collision()
    {
        using var ws = new Workspace();
        // Only V2OrderDto exists, so V1Filter stays at V1 and draws a warning. The legacy
        // controller already claims api/v2/orders, so the collision warning names its file.
        ws.Write("App/Models/V2/V2OrderDto.cs", "namespace App.Models.V2 { public class V2OrderDto { } }");
        ws.Write("App/Legacy/LegacyOrdersController.cs", "[Route(\"api/v2/orders\")] public class LegacyOrdersController { }");

        var plan = Clone(ws, "App/Controllers/V1/OrdersController.cs", Controller);

        Assert.Contains("public V2OrderDto Get(V1Filter filter) => new V2OrderDto();", Plans.CreatedFile(plan).Text);
        Assert.Contains(plan.Warnings, w => w.Message.StartsWith("V1Filter has no V2 counterpart", StringComparison.Ordinal));
        Assert.Contains(plan.Warnings, w => w.Message.Contains("LegacyOrdersController.cs", StringComparison.Ordinal));
    }

    /// <summary>
    /// The rows fail as follows: broken syntax fails noSyntaxErrors, and a path without a version
    /// folder fails inVersionFolder. A class that is not a controller fails isController.
    /// Existing.cs in V1 fails targetDoesNotExist because its V2 path is written below.
    /// </summary>
    [Theory]
    [InlineData("App/Controllers/V1/OrdersController.cs", "public class OrdersController {", "noSyntaxErrors")]
    [InlineData("App/Controllers/OrdersController.cs", Controller, "inVersionFolder")]
    [InlineData("App/Controllers/V1/OrderMapper.cs", "public class OrderMapper { }", "isController")]
    [InlineData("App/Controllers/V1/Existing.cs", Controller, "targetDoesNotExist")]
    public void Refuses(string relativePath, string text, string failedPrecondition)
    {
        using var ws = new Workspace();
        // Gives the targetDoesNotExist row a file already sitting at the V2 target path.
        ws.Write("App/Controllers/V2/Existing.cs", "class Existing { }");

        Plans.AssertRefused(Clone(ws, relativePath, text), failedPrecondition);
    }
}
