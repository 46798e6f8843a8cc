/*
 * Tests three Tier1 pieces against C# sources written into a temporary workspace: a declaration
 * index over a folder, discovery of dependency-injection registration methods, and learning where
 * interfaces live relative to their implementations. Each test writes files, builds the engine
 * object from the workspace root, then asserts on its queries. The layout tests build the index
 * first and hand it to InterfaceLayout.Learn, so those results rest on what the index finds.
 */
using Torvelia.Engine.Tier1;

namespace Torvelia.Tests;

public class DeclarationIndexTests
{
    [Fact]
    public void Indexes_the_types_under_a_folder_by_name_and_by_interface()
    {
        using var ws = new Workspace();
        ws.Write("App/Orders.cs", """
            namespace App.Orders
            {
                public interface IRepository<T> { }
                public partial class OrderRepository : Base, IRepository<Order>
                {
                    private sealed class Cache { }
                }
                public enum Status { Open }
            }
            """);
        // A file-scoped namespace repeats the partial OrderRepository, so Find returns one entry
        // per namespace; the record and record struct also implement IRepository.
        ws.Write("App/Users.cs", "namespace App.Users;\npublic partial class OrderRepository { }\npublic record UserRepository : IRepository<User>;\npublic record struct UserKey(int Id) : IRepository<User>;\npublic interface IUserRepository : IRepository<User> { }");
        // Generated, build-output and migration files, named by folder or suffix, must stay out:
        // FileCount stays 2 and Skipped is never found.
        foreach (var skipped in new[] { "obj/Gen.cs", "bin/Out.cs", "Data/Migrations/Init.cs", "App/View.g.cs", "App/Form.Designer.cs" })
            ws.Write(skipped, "class Skipped : IRepository<Order> { }");

        var index = DeclarationIndex.Build(ws.Root);

        Assert.Equal(2, index.FileCount);
        Assert.Equal(["App.Orders", "App.Users"], index.Find("OrderRepository").Select(d => d.Namespace).Order());
        Assert.Equal(TypeKind.Other, Assert.Single(index.Find("Status")).Kind);
        Assert.Equal("App.Orders", Assert.Single(index.Find("Cache")).Namespace);
        // Implementations matches IRepository<T> whatever the type argument (Order or User), and
        // the interface IUserRepository is expected to be absent.
        Assert.Equal(["OrderRepository", "UserKey", "UserRepository"], index.Implementations("IRepository<T>").Select(d => d.Name).Order());
        // Eight declarations: IRepository, two OrderRepository parts, the nested Cache, Status,
        // UserRepository, UserKey and IUserRepository.
        Assert.Equal(8, index.All().Count());
        Assert.Empty(index.Find("Skipped"));
    }
}

public class DiRegistrationSitesTests
{
    /// <summary>
    /// A string.Format template: {0} is the module name and doubled braces are literal braces.
    /// </summary>
    private const string Registrations = """
        using Microsoft.Extensions.DependencyInjection;
        using App.Orders;

        public static class {0}
        {{
            public static IServiceCollection Add{0}(this IServiceCollection services)
            {{
                services.AddScoped<IOrderService, OrderService>();
                services.AddSingleton<Clock>();
                services.AddTransient<IMailer>(_ => new Mailer());
                services.AddSingleton<IClock, Clock>();
                return services;
            }}

            public static void Helper(IServiceCollection services) => services.AddSingleton<Clock>();
        }}
        """;

    [Fact]
    public void Finds_static_registration_methods_with_their_two_type_registrations()
    {
        using var ws = new Workspace();
        var text = string.Format(Registrations, "OrderModule");
        var path = ws.Write("src/Orders/OrderModule.cs", text);

        var sites = DiRegistrationSites.Discover(ws.Root);

        var method = Assert.Single(sites.Methods);
        Assert.Equal(("AddOrderModule", path, "services"), (method.Name, method.FilePath, method.ServicesParameterName));
        // Only the two-type generic registrations are expected, in source order; the single-type
        // AddSingleton<Clock> and the factory AddTransient are absent.
        Assert.Equal([("IOrderService", "OrderService", "AddScoped"), ("IClock", "Clock", "AddSingleton")],
            method.Registrations.Select(r => (r.ServiceType, r.ImplementationType, r.Lifetime)));
        // InsertAfter is the offset just past the semicolon of the last two-type registration.
        Assert.Equal(text.IndexOf("services.AddSingleton<IClock, Clock>();") + "services.AddSingleton<IClock, Clock>();".Length, method.InsertAfter);
        Assert.Equal(["Microsoft.Extensions.DependencyInjection", "App.Orders"], method.Usings.Select(u => u.Name));
        Assert.False(sites.UsesAssemblyScanning);
    }

    [Fact]
    public void Best_site_shares_the_longest_folder_prefix_and_scanning_is_flagged()
    {
        using var ws = new Workspace();
        ws.Write("src/Api/ApiModule.cs", string.Format(Registrations, "ApiModule"));
        ws.Write("src/App/AppModule.cs", string.Format(Registrations, "AppModule"));
        var scanning = ws.Write("src/Startup.cs", "class Startup { void Build(object b) { b.Scan(s => s.FromCallingAssembly()); } }");

        var sites = DiRegistrationSites.Discover(ws.Root);

        // src/App/Orders shares the longer folder prefix src/App with AppModule, so it wins over
        // ApiModule.
        Assert.Equal("AddAppModule", sites.BestFor(Path.Combine(ws.Root, "src/App/Orders/OrderService.cs"))!.Name);
        Assert.Equal("AddApiModule", sites.BestFor(Path.Combine(ws.Root, "src/Api/OrderService.cs"))!.Name);
        Assert.True(sites.UsesAssemblyScanning);
        // The Scan call flags assembly scanning, and the file containing it is reported as
        // evidence.
        Assert.Equal(scanning, sites.ScanningEvidence);
    }
}

public class InterfaceLayoutTests
{
    [Fact]
    public void Learns_the_folder_where_most_neighbours_keep_their_interfaces()
    {
        using var ws = new Workspace();
        // Contracts holds two interfaces and Old holds one, so Contracts should win two
        // implementations to one.
        ws.Write("App/Contracts/IClock.cs", "interface IClock { }\ninterface IMailer { }");
        ws.Write("App/Old/IStore.cs", "interface IStore { }");
        ws.Write("App/Services/Clock.cs", "class Clock : IClock { }\nclass Mailer : Base, IMailer { }\nclass Store : IStore { }");
        var index = DeclarationIndex.Build(ws.Root);

        var layout = InterfaceLayout.Learn(index, Path.Combine(ws.Root, "App/Services/OrderService.cs"), ws.Root);

        Assert.Equal(Path.Combine(ws.Root, "App/Contracts"), layout.TargetDirectory);
        Assert.Equal(2, layout.Support);
        // Evidence names an implementing class and the file declaring its interface; IMailer sits
        // in IClock.cs.
        Assert.Equal("Mailer -> IClock.cs", layout.Evidence);
    }

    [Fact]
    public void Interfaces_beside_the_class_teach_nothing()
    {
        using var ws = new Workspace();
        ws.Write("App/Services/IClock.cs", "interface IClock { }");
        ws.Write("App/Services/Clock.cs", "class Clock : IClock { }");

        // An interface in the class's own folder gives no layout, so Learn returns null.
        Assert.Null(InterfaceLayout.Learn(DeclarationIndex.Build(ws.Root), Path.Combine(ws.Root, "App/Services/OrderService.cs"), ws.Root));
    }
}
