using Torvelia.Protocol;

namespace Torvelia.Tests;

/// <summary>A temporary workspace folder that the test writes its sources to.</summary>
internal sealed class Workspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("torvelia-").FullName;

    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

internal static class Plans
{
    public static string Uri(string path) => new Uri(path).AbsoluteUri;

    /// <summary>The plan's replace ops on <paramref name="uri"/>, applied the way a client does.</summary>
    public static string Apply(RefactorPlan plan, string uri, string text)
    {
        Assert.NotEqual("unavailable", plan.Availability);
        foreach (var op in plan.Ops.Where(o => o.Op == "replace" && o.Uri == uri).OrderByDescending(o => o.Span!.Start))
            text = text[..op.Span!.Start] + op.Text + text[op.Span.End..];
        return text;
    }

    public static EditOp CreatedFile(RefactorPlan plan) => Assert.Single(plan.Ops, o => o.Op == "createFile");

    /// <summary>A refusal: no edits, and the last precondition is the one that failed.</summary>
    public static void AssertRefused(RefactorPlan plan, string preconditionId)
    {
        Assert.Equal("unavailable", plan.Availability);
        Assert.Empty(plan.Ops);
        Assert.Equal(preconditionId, plan.Preconditions[^1].Id);
        Assert.False(plan.Preconditions[^1].Passed);
    }
}
