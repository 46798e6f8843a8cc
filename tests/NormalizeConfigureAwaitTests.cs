/*
 * Tests NormalizeConfigureAwait, which appends .ConfigureAwait(false) to awaits that lack any
 * ConfigureAwait and leaves the rest with a warning. It refuses on broken syntax, on UI-bound
 * files and when there is nothing to change.
 */
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

namespace Torvelia.Tests;

public class NormalizeConfigureAwaitTests
{
    private const string Uri = "file:///src/Loader.cs";

    [Fact]
    public void Adds_ConfigureAwait_false_to_every_await_that_lacks_it()
    {
        // There are four awaits. LoadAsync() and pending gain ConfigureAwait(false). The explicit
        // ConfigureAwait(true) and Task.Yield() are left alone, which makes the 2 in the warning.
        const string text = """
            class Loader
            {
                async Task Run()
                {
                    await LoadAsync();
                    var data = await client.GetAsync(url).ConfigureAwait(true);
                    await Task.Yield();
                    await pending;
                }
            }
            """;

        var plan = NormalizeConfigureAwait.Execute(Uri, text, 1, new CsharpConventions());

        Assert.Equal(text.Replace("LoadAsync();", "LoadAsync().ConfigureAwait(false);").Replace("pending;", "pending.ConfigureAwait(false);"),
            Plans.Apply(plan, Uri, text));
        Assert.StartsWith("2 await expression(s) were left alone", plan.Warnings[0].Message);
    }

    /// <summary>
    /// A UI using counts whether it sits at file level or inside a namespace. hasWork fails with no
    /// awaits, or with only awaits that would be left alone.
    /// </summary>
    [Theory]
    [InlineData("class A { async Task Run() { await LoadAsync(); }", "noSyntaxErrors")]
    [InlineData("using Microsoft.AspNetCore.Components;\nclass A { async Task Run() { await LoadAsync(); } }", "notAUiComponent")]
    [InlineData("namespace App\n{\n    using System.Windows;\n    class A { async Task Run() { await LoadAsync(); } }\n}", "notAUiComponent")]
    [InlineData("class A { void Run() { Load(); } }", "hasWork")]
    [InlineData("class A { async Task Run() { await LoadAsync().ConfigureAwait(true); await Task.Yield(); } }", "hasWork")]
    public void Refuses(string text, string failedPrecondition)
    {
        Plans.AssertRefused(NormalizeConfigureAwait.Execute(Uri, text, 1, new CsharpConventions()), failedPrecondition);
    }
}
