/*
 * Tests the two analysis scanners, which take only source text. SmellScanner.Scan reports smells
 * with an id, span and severity, optionally filtered and tuned by SmellSettings.
 * MetricsScanner.Compute counts lines and functions and scores each function's cyclomatic
 * complexity. Each test builds a string and checks the result directly. Text that does not parse
 * gives no smells, and its metrics give only a line count.
 */
using Torvelia.Engine.Analysis;

namespace Torvelia.Tests;

public class SmellScannerTests
{
    [Fact]
    public void Finds_the_smells_with_their_ids_spans_and_actions()
    {
        // Each smell here comes from one construct: a public field, six parameters, async void,
        // .Wait() on a task, and throw ex.
        const string text = """
            class Worker
            {
                public int Count;

                async void Run(int a, int b, int c, int d, int e, int f)
                {
                    try { LoadAsync().Wait(); }
                    catch (Exception ex) { throw ex; }
                }
            }
            """;

        var smells = SmellScanner.Scan(text);

        Assert.Equal(["cs.publicField", "cs.tooManyParameters", "cs.asyncVoid", "cs.blockingAsync", "cs.rethrowDestroysStack"],
            smells.Select(s => s.Id));
        // The public field's span starts at its type, not at the public modifier.
        Assert.Equal(text.IndexOf("int Count"), smells[0].Span.Start);
        // The blocking call's span covers only Wait(): "LoadAsync().Wait()" is 18 characters, less
        // 12 for "LoadAsync()." leaves 6.
        Assert.Equal("LoadAsync().Wait()".Length - "LoadAsync().".Length, smells[3].Span.End - smells[3].Span.Start);
        Assert.Equal("warning", smells[2].Severity);
    }

    /// <summary>
    /// Each row gives one text exactly at a threshold of 2 and one just past it, so a rule fires
    /// only when the count is greater than the threshold. For example, if plus while nests to depth
    /// 2 and adding lock makes 3. One if scores 2 and two ifs score 3. cs.largeClass has one row
    /// for member count and one for line count.
    /// </summary>
    [Theory]
    [InlineData("cs.longMethod", "class C { void M() {\n} }", "class C { void M() {\n\n} }")]
    [InlineData("cs.tooManyParameters", "class C { void M(int a, int b) { } }", "class C { void M(int a, int b, int c) { } }")]
    [InlineData("cs.ctorOverInjection", "class C { C(int a, int b) { } }", "class C { C(int a, int b, int c) { } }")]
    [InlineData("cs.deepNesting", "class C { void M() { if (a) { while (b) { } } } }", "class C { void M() { if (a) { while (b) { lock (c) { } } } } }")]
    [InlineData("cs.largeClass", "class C { int a; int b; }", "class C { int a; int b; int c; }")]
    [InlineData("cs.largeClass", "class C {\n}", "class C {\n\n}")]
    [InlineData("cs.longFile", "class C\n{ }", "class C\n{\n}")]
    [InlineData("cs.complexFunction", "class C { void M() { if (a) { } } }", "class C { void M() { if (a) { } if (b) { } } }")]
    public void Reports_a_rule_only_past_its_threshold(string id, string atThreshold, string pastThreshold)
    {
        // Setting every threshold to 2 lets the same pair of texts test any rule.
        var settings = new SmellSettings
        {
            Thresholds = new SmellThresholds
            {
                MethodLines = 2, ParameterCount = 2, CtorDependencies = 2, NestingDepth = 2,
                ClassMembers = 2, ClassLines = 2, FileLines = 2, Complexity = 2,
            },
        };

        Assert.DoesNotContain(SmellScanner.Scan(atThreshold, settings), s => s.Id == id);
        Assert.Contains(SmellScanner.Scan(pastThreshold, settings), s => s.Id == id);
    }

    [Fact]
    public void Defaults_stand_where_settings_leave_them_and_disabled_rules_are_dropped()
    {
        const string text = "class C { void M(int a, int b, int c, int d, int e, int f) { } public int X; }";
        // Only MethodLines is set, so ParameterCount keeps its default, which six parameters
        // exceed. cs.publicField is dropped through Disable even though X is public.
        var settings = new SmellSettings { Disable = ["cs.publicField"], Thresholds = new SmellThresholds { MethodLines = 1 } };

        Assert.Equal(["cs.tooManyParameters"], SmellScanner.Scan(text, settings).Select(s => s.Id));
    }

    [Fact]
    public void Text_with_parse_errors_gives_no_smells()
    {
        // This text would give a public field and six parameters, but the unclosed brace means
        // nothing is reported.
        Assert.Empty(SmellScanner.Scan("class C { public int X; void M(int a, int b, int c, int d, int e, int f) { "));
    }
}

public class MetricsScannerTests
{
    [Fact]
    public void Measures_lines_functions_and_complexity()
    {
        // Five newlines give six lines, counting the empty one at the end. M has one if and scores
        // 2, the constructor scores 1, and the average is 1.5.
        const string text = "class C\n{\n    int M(int a) { if (a > 0) return 1; return 0; }\n    C() { }\n}\n";

        var metrics = MetricsScanner.Compute(text);

        Assert.Equal(6, metrics.Lines);
        Assert.Equal(2, metrics.FunctionCount);
        Assert.Equal(2, metrics.MaxCyclomatic);
        Assert.Equal(1.5, metrics.AvgCyclomatic);
        // M comes first as the most complex function. Its line, 2, is counted from zero.
        Assert.Equal(("M", "C", 2, 1, 2), (metrics.Functions[0].Name, metrics.Functions[0].Container, metrics.Functions[0].Line, metrics.Functions[0].Parameters, metrics.Functions[0].Cyclomatic));
    }

    /// <summary>
    /// Expected scores per row: each if in an else-if chain adds one (3). Each case label adds one
    /// but default does not (3). Each switch arm adds one but the discard does not (3). Each of the
    /// four loops adds one (5). Each catch adds one (3). &amp;&amp;, || and ?? add one each (4). An
    /// if in a lambda counts toward M, but one in a local function does not.
    /// </summary>
    [Theory]
    [InlineData("if (a) { } else if (b) { }", 3)]
    [InlineData("var x = a ? 1 : 2;", 2)]
    [InlineData("switch (n) { case 1: case 2: break; default: break; }", 3)]
    [InlineData("var x = n switch { 1 => a, 2 => b, _ => c };", 3)]
    [InlineData("for (;;) { } foreach (var i in l) { } while (a) { } do { } while (b);", 5)]
    [InlineData("try { } catch (IOException) { } catch { }", 3)]
    [InlineData("var x = a && b || c ?? d;", 4)]
    [InlineData("Action f = () => { if (a) { } };", 2)]
    [InlineData("int L() { if (a) return 1; return 0; }", 1)]
    public void Counts_each_decision_point_once_and_scores_local_functions_apart(string body, int cyclomatic)
    {
        // The body is wrapped in method M of class C. A local function adds another entry to
        // Functions, so M is picked out by name.
        var metrics = MetricsScanner.Compute($"class C {{ void M() {{ {body} }} }}");

        Assert.Equal(cyclomatic, metrics.Functions.Single(f => f.Name == "M").Cyclomatic);
    }

    [Fact]
    public void Reports_the_twenty_most_complex_functions_but_counts_all()
    {
        // Builds 25 methods where only M24 has an if, so it scores 2 and the rest score 1.
        var methods = string.Concat(Enumerable.Range(0, 25).Select(i => $"void M{i}() {{ {(i == 24 ? "if (a) { }" : "")} }}\n"));

        var metrics = MetricsScanner.Compute($"class C {{\n{methods}}}");

        Assert.Equal(25, metrics.FunctionCount);
        Assert.Equal(MetricsScanner.MaxFunctionsReported, metrics.Functions.Count);
        // M24 leads on complexity, and the tied methods after it keep source order, M0 then M1.
        Assert.Equal(["M24", "M0", "M1"], metrics.Functions.Take(3).Select(f => f.Name));
    }

    [Fact]
    public void Unparseable_text_reports_only_its_lines()
    {
        var metrics = MetricsScanner.Compute("class C {\n void M() { if (\n");

        // The unclosed if leaves three lines, counting the empty last one, and no functions.
        Assert.Equal((3, 0, 0), (metrics.Lines, metrics.FunctionCount, metrics.Functions.Count));
    }
}
