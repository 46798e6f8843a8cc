/*
 * Tests RegisterInDi, which adds a registration of the class at the caret, against its one
 * interface, to an existing registration method in the workspace. The Register helper writes the
 * optional registration file and the class file, then runs Execute with the caret on class. The
 * tests apply the plan to the registration file or check the refused precondition.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class RegisterInDiTests
{
    private const string Service = "namespace App.Services\n{\n    public class OrderService : IOrderService { }\n}\n";

    /// <summary>
    /// $$ keeps single braces literal and lets {{lines}} interpolate. Callers pass lines already
    /// indented by twelve spaces.
    /// </summary>
    private static string Registrations(string lines) => $$"""
        using Microsoft.Extensions.DependencyInjection;

        namespace App.Web
        {
            public static class ServiceRegistration
            {
                public static IServiceCollection AddServices(this IServiceCollection services)
                {
        {{lines}}
                    return services;
                }
            }
        }
        """;

    private static RefactorPlan Register(Workspace ws, string text, string? registrations)
    {
        if (registrations is not null) ws.Write("App/Web/ServiceRegistration.cs", registrations);
        var uri = Plans.Uri(ws.Write("App/Services/OrderService.cs", text));
        // The caret sits on the class keyword.
        return RegisterInDi.Execute(uri, text, 1, text.IndexOf("class"), ws.Root, new CsharpConventions());
    }

    [Fact]
    public void Registers_after_the_last_registration_with_the_usings_the_file_lacks()
    {
        using var ws = new Workspace();
        var registrations = Registrations("            services.AddScoped<IClock, Clock>();");

        var plan = Register(ws, Service, registrations);

        Assert.Equal("available", plan.Availability);
        var path = Path.Combine(ws.Root, "App/Web/ServiceRegistration.cs");
        // The new line follows the last registration with the same AddScoped lifetime. using
        // App.Services is added after the DependencyInjection using because the file lacked it.
        Assert.Equal(Registrations("            services.AddScoped<IClock, Clock>();\n            services.AddScoped<IOrderService, OrderService>();")
                .Replace("DependencyInjection;", "DependencyInjection;\nusing App.Services;"),
            Plans.Apply(plan, Plans.Uri(path), registrations));
    }

    [Fact]
    public void Warns_on_a_second_implementation_takes_the_most_used_lifetime_and_keeps_present_usings()
    {
        using var ws = new Workspace();
        // AddTransient appears twice and AddSingleton once, so Transient wins. The existing
        // LegacyOrderService registration gives the single warning. Since using App.Services is
        // present, the plan holds only the registration edit.
        var registrations = Registrations("            services.AddSingleton<IOrderService, LegacyOrderService>();\n"
            + "            services.AddTransient<IClock, Clock>();\n            services.AddTransient<IMailer, Mailer>();")
            .Replace("using Microsoft.Extensions.DependencyInjection;", "using App.Services;");

        var plan = Register(ws, Service, registrations);

        Assert.Equal("availableWithWarnings", plan.Availability);
        Assert.Contains("LegacyOrderService", Assert.Single(plan.Warnings).Message);
        Assert.Contains("services.AddTransient<IOrderService, OrderService>();", Assert.Single(plan.Ops).Text);
    }

    /// <summary>
    /// The rows fail as follows: a struct, a class with no interface and a class with two
    /// interfaces each fail implementsOneInterface. An identical registration fails
    /// notAlreadyRegistered. Assembly scanning in another file fails manualRegistration. No
    /// registration file at all fails foundRegistrationMethod.
    /// </summary>
    [Theory]
    [InlineData("class OrderService : IOrderService {", "services.AddScoped<IClock, Clock>();", "noSyntaxErrors")]
    [InlineData("struct OrderService : IOrderService { }", "services.AddScoped<IClock, Clock>();", "implementsOneInterface")]
    [InlineData("class OrderService { }", "services.AddScoped<IClock, Clock>();", "implementsOneInterface")]
    [InlineData("class OrderService : IOrderService, IDisposable { }", "services.AddScoped<IClock, Clock>();", "implementsOneInterface")]
    [InlineData(Service, "services.AddScoped<IOrderService, OrderService>();", "notAlreadyRegistered")]
    [InlineData(Service, "builder.RegisterAssemblyTypes(typeof(Program).Assembly).AsImplementedInterfaces();", "manualRegistration")]
    [InlineData(Service, null, "foundRegistrationMethod")]
    public void Refuses(string text, string? registration, string failedPrecondition)
    {
        using var ws = new Workspace();
        // Builder calls go into their own Container.cs, and any other registration is wrapped by
        // Registrations.
        if (registration?.StartsWith("builder", StringComparison.Ordinal) == true)
            ws.Write("App/Web/Container.cs", $"static class Container {{ static void Build(object builder) {{ {registration} }} }}");
        else if (registration is not null)
            ws.Write("App/Web/ServiceRegistration.cs", Registrations(registration));

        // Register gets null here, so it writes only the class file on top of what was written
        // above.
        Plans.AssertRefused(Register(ws, text, null), failedPrecondition);
    }
}
