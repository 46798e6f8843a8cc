using System.Text.Json;
using Torvelia.Engine.Analysis;
using Torvelia.Engine.Refactorings;
using Torvelia.Protocol;

// Prints, as JSON, the smells and metrics of one file and the Extract Interface plan for the
// class at the caret.
if (args.Length != 3 || !int.TryParse(args[2], out var caret))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <workspace> <file.cs> <caret offset>");
    return 1;
}

var workspace = Path.GetFullPath(args[0]);
var path = Path.GetFullPath(Path.Combine(workspace, args[1]));
var text = File.ReadAllText(path);
var report = new
{
    Smells = SmellScanner.Scan(text),
    Metrics = MetricsScanner.Compute(text),
    ExtractInterface = ExtractInterface.Execute(new Uri(path).AbsoluteUri, text, 1, caret, workspace, null, new CsharpConventions()),
};
Console.WriteLine(JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
return 0;
