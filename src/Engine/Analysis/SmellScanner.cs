using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Protocol = Torvelia.Protocol;

namespace Torvelia.Engine.Analysis;

/// <summary>
/// The code-smell catalog. It finds the KIND of mess a piece of code is and
/// points at the transformation that typically cures it.
///
/// It is a FINDER, not a decider: a long method is a WARNING, and it is
/// usually fine. No rule here is a behavior-preserving mechanical rewrite.
/// Each rule NAMES its cure instead, through the action id of the refactoring
/// to offer at that span.
///
/// AST-only: no compilation and no semantic model.
/// </summary>
public static class SmellScanner
{
    // Defaults — a method past ~60 lines is doing more than one job.
    private const int LongMethodLines = 60;

    // A call site wants one screenful of arguments; six-plus positional ones
    // are a guessing game, and usually a hidden parameter object.
    private const int MaxParameters = 5;

    // A constructor that needs more than a handful of services is a class
    // with more than one job — over-injection is the tell.
    private const int CtorInjectionLimit = 5;

    // Four levels of indentation already means nested loops-in-ifs-in-loops.
    private const int MaxNestingDepth = 4;

    // Too many members OR too many lines — either one is a class doing more
    // than one job.
    private const int LargeClassMembers = 25;
    private const int LargeClassLines = 500;

    // A file holding its own whole namespace of types is a junk drawer, not a
    // type.
    private const int LongFileLines = 1000;

    // Cyclomatic complexity is a TEST bill: every branch is another path a
    // regression can hide on. Past this, the happy path is no longer the only
    // thing that needs coverage.
    private const int ComplexityLimit = 15;

    // Methods that run once at startup and are long by NATURE. OnModelCreating
    // is EF Core's map of the whole database — splitting it scatters a config
    // that is meant to be read in one sitting. Flagging it just teaches people
    // to ignore the smell.
    private static readonly HashSet<string> ConventionallyLongMethods = new(StringComparer.Ordinal)
    {
        "OnModelCreating", "OnConfiguring", "ConfigureServices", "Configure",
    };

    /// <summary>A source string — for tests; parse, then <see cref="Scan(SyntaxNode,SmellSettings?)"/>.</summary>
    public static IReadOnlyList<CodeSmell> Scan(string text, SmellSettings? settings = null)
    {
        var tree = CSharpSyntaxTree.ParseText(text);
        // A source with any parse error yields no smells at all, because rules run on a recovered
        // tree would report spans over tokens the user never wrote.
        if (tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error))
            return Array.Empty<CodeSmell>();
        // Hands off to the node overload, so thresholds and the Disable filter are applied exactly
        // as for a host that parsed the tree itself.
        return Scan(tree.GetRoot(), settings);
    }

    /// <summary>
    /// Scan a parsed root. Thresholds come from <paramref name="settings"/>
    /// (else the defaults); rules named in <see cref="SmellSettings.Disable"/>
    /// are dropped here, once, for every host.
    /// </summary>
    public static IReadOnlyList<CodeSmell> Scan(SyntaxNode root, SmellSettings? settings = null)
    {
        // Each threshold falls back on its own. A null settings, a null Thresholds or one null
        // field all mean the default for that value only, so a user can override MethodLines alone
        // and keep every other limit.
        var t = new Effective(settings?.Thresholds?.MethodLines ?? LongMethodLines,
                              settings?.Thresholds?.ParameterCount ?? MaxParameters,
                              settings?.Thresholds?.CtorDependencies ?? CtorInjectionLimit,
                              settings?.Thresholds?.NestingDepth ?? MaxNestingDepth,
                              settings?.Thresholds?.ClassMembers ?? LargeClassMembers,
                              settings?.Thresholds?.ClassLines ?? LargeClassLines,
                              settings?.Thresholds?.FileLines ?? LongFileLines,
                              settings?.Thresholds?.Complexity ?? ComplexityLimit);
        var smells = new List<CodeSmell>();
        // File-level rules run once, before the walk, because they look at the whole root rather
        // than at a single node.
        CheckLongFile(root, t, smells);
        CheckMultipleTopLevelTypes(root, smells);
        CheckTodoComments(root, smells);

        // DescendantNodes reaches nested types, local functions and lambdas too, so a nested class
        // gets its own large-class check and a catch inside a lambda is still seen.
        foreach (var node in root.DescendantNodes())
        {
            switch (node)
            {
                case MethodDeclarationSyntax method:
                    CheckLongMethod(method, t, smells);
                    CheckTooManyParameters(method.ParameterList, method.Identifier, t, smells);
                    CheckAsyncVoid(method, smells);
                    CheckDeepNesting(method.Body, method.Identifier, t, smells);
                    // The cast lets the null-coalescing pick between two unrelated node types. An
                    // abstract or extern method has neither body, so null reaches
                    // CheckComplexFunction and nothing is reported.
                    CheckComplexFunction(method.Body ?? (SyntaxNode?)method.ExpressionBody, method.Identifier, t, smells);
                    break;
                case ConstructorDeclarationSyntax ctor:
                    // Constructors get the over-injection rule instead of the parameter-count
                    // rule, so a long constructor list is reported once, as a warning.
                    CheckCtorOverInjection(ctor, t, smells);
                    CheckComplexFunction(ctor.Body ?? (SyntaxNode?)ctor.ExpressionBody, ctor.Identifier, t, smells);
                    break;
                case LocalFunctionStatementSyntax local:
                    CheckComplexFunction(local.Body ?? (SyntaxNode?)local.ExpressionBody, local.Identifier, t, smells);
                    break;
                case CatchClauseSyntax catchClause:
                    CheckEmptyCatch(catchClause, smells);
                    CheckSwallowedGeneralException(catchClause, smells);
                    break;
                case ClassDeclarationSyntax cls:
                    CheckLargeClass(cls, t, smells);
                    break;
                case FieldDeclarationSyntax field:
                    CheckPublicMutableField(field, smells);
                    break;
                case ConditionalExpressionSyntax ternary:
                    CheckNestedTernary(ternary, smells);
                    break;
                case LiteralExpressionSyntax literal:
                    CheckMagicNumber(literal, smells);
                    break;
                case MemberAccessExpressionSyntax access:
                    CheckBlockingAsync(access, smells);
                    break;
                case InvocationExpressionSyntax invocation:
                    CheckThreadSleepInAsync(invocation, smells);
                    break;
                case LockStatementSyntax lockStatement:
                    CheckLockOnThis(lockStatement, smells);
                    break;
                case ThrowStatementSyntax throwStatement:
                    CheckRethrowDestroysStack(throwStatement, smells);
                    break;
            }
        }
        // Disabled rules are filtered after every rule has run, so a check never has to know about
        // settings. A null or empty Disable returns the list unchanged.
        var disabled = settings?.Disable;
        if (disabled is { Count: > 0 })
            return smells.Where(s => !disabled.Contains(s.Id)).ToList();
        return smells;
    }

    private static void CheckComplexFunction(SyntaxNode? body, SyntaxToken identifier, Effective t, List<CodeSmell> smells)
    {
        if (body == null) return;
        var complexity = MetricsScanner.CyclomaticOf(body);
        // The limit is inclusive: a complexity equal to the threshold passes. With the default of
        // 15, only 16 and above is reported.
        if (complexity <= t.Complexity) return;
        smells.Add(new CodeSmell(
            Id: "cs.complexFunction", Title: "Complex function",
            Detail: $"{identifier.Text} has cyclomatic complexity {complexity} (threshold {t.Complexity}). Every branch is " +
                    "another path a test must cover — Extract Method on the coherent decision clusters.",
            Span: SpanOf(identifier), Severity: "info", ActionId: "extractMethod"));
    }

    /// <summary>
    /// .Result / .Wait() / GetAwaiter().GetResult() over a Task — runs the
    /// async code synchronously on THIS thread. In a UI app that is the paint
    /// loop frozen; on a server it is a thread parked, and under load the
    /// thread pool starves and the whole app stalls for reasons nobody sees.
    /// The async propagates upward; there is no magic in having blocked once.
    ///
    /// The receiver must LOOK like a Task (an *Async call, a call on Task, or
    /// a name ending in Task): `x.Result` on anything else is left alone —
    /// better to miss one than nag about ADO.NET readers.
    /// </summary>
    private static void CheckBlockingAsync(MemberAccessExpressionSyntax access, List<CodeSmell> smells)
    {
        var member = access.Name.Identifier.Text;
        string? what = null;
        ExpressionSyntax? receiver = null;
        Protocol.Span? span = null;

        // A `Result` that is itself being invoked, as in `x.Result()`, is a method call and not
        // the Task property, so it is skipped here.
        if (member == "Result" && access.Parent is not InvocationExpressionSyntax)
        {
            // `task.Result`
            what = ".Result";
            receiver = access.Expression;
            span = new Protocol.Span(access.Name.SpanStart, access.Name.Span.End);
        }
        else if (member == "Wait" && access.Parent is InvocationExpressionSyntax
                                { ArgumentList.Arguments.Count: 0 } waitCall)
        {
            // `task.Wait()` — NOT `WaitForExit()` / `WaitHandle.WaitOne(...)`,
            // neither of which block on a Task.
            what = ".Wait()";
            receiver = access.Expression;
            span = new Protocol.Span(access.Name.SpanStart, waitCall.Span.End);
        }
        else if (member == "GetResult" && access.Parent is InvocationExpressionSyntax resultCall
                 && access.Expression is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax { Name.Identifier.Text: "GetAwaiter" } getAwaiter })
        {
            what = ".GetAwaiter().GetResult()";
            // The receiver to test is what GetAwaiter was called on, not the GetAwaiter call, so
            // `FooAsync().GetAwaiter().GetResult()` is judged by `FooAsync()`.
            receiver = getAwaiter.Expression;
            // The span runs from GetAwaiter to the end of the GetResult call, covering the whole
            // blocking chain.
            span = new Protocol.Span(getAwaiter.Name.SpanStart, resultCall.Span.End);
        }

        // Nothing is reported unless one of the three shapes matched and the receiver passes the
        // name heuristic.
        if (what == null || receiver == null || !LooksLikeTask(receiver)) return;
        smells.Add(new CodeSmell(
            Id: "cs.blockingAsync", Title: "Sync-over-async",
            Detail: what + " blocks the calling thread until the task finishes — on a UI thread or a starved thread pool that is a deadlock, " +
                    "everywhere else it is a thread held hostage. Make the caller async and await it.",
            Span: span!, Severity: "warning"));
    }

    private static bool LooksLikeTask(ExpressionSyntax expression)
    {
        // Pure name matching with no semantic model. `GetDataAsync()`, `Task.Run(...)`,
        // `this.LoadAsync` and a local named `task` or `saveTask` all count; `reader.Result` or
        // `GetData().Result` does not.
        return expression switch
        {
            // A call to an *Async method, or a call on Task itself, yields a task; waiting on one is the bug.
            InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax ma } =>
                ma.Name.Identifier.Text.EndsWith("Async", StringComparison.Ordinal)
                || ma.Expression.ToString() is "Task" or "System.Threading.Tasks.Task",
            InvocationExpressionSyntax { Expression: IdentifierNameSyntax id } =>
                id.Identifier.Text.EndsWith("Async", StringComparison.Ordinal),
            MemberAccessExpressionSyntax ma => ma.Name.Identifier.Text.EndsWith("Async", StringComparison.Ordinal),
            IdentifierNameSyntax id => id.Identifier.Text is "task" or "_task"
                                       || id.Identifier.Text.EndsWith("Task", StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// Thread.Sleep inside an async method parks a REAL thread for the whole
    /// wait — the cost await exists to avoid — and gives the rest of the
    /// method nothing to synchronize on. Task.Delay yields; Thread.Sleep does
    /// not. Only flagged inside async code: in a plain method it is a choice.
    /// </summary>
    private static void CheckThreadSleepInAsync(InvocationExpressionSyntax invocation, List<CodeSmell> smells)
    {
        if (invocation.Expression is not MemberAccessExpressionSyntax { Name.Identifier.Text: "Sleep" } sleep
            || sleep.Expression.ToString() is not ("Thread" or "System.Threading.Thread"))
            return;
        // The nearest enclosing method decides, or else the nearest enclosing lambda or anonymous
        // method. So Thread.Sleep in a lambda inside an async method is reported through the
        // method check.
        var method = invocation.Ancestors().OfType<MethodDeclarationSyntax>().FirstOrDefault();
        var isAsync = method?.Modifiers.Any(SyntaxKind.AsyncKeyword) == true
                      || invocation.Ancestors().OfType<AnonymousFunctionExpressionSyntax>()
                                  .FirstOrDefault()?.Modifiers.Any(SyntaxKind.AsyncKeyword) == true;
        if (!isAsync) return;
        smells.Add(new CodeSmell(
            Id: "cs.threadSleepInAsync", Title: "Thread.Sleep in async code",
            Detail: "Thread.Sleep in an async method parks a real thread for the whole wait. " +
                    "`await Task.Delay(...)` yields it back to the pool and resumes exactly the same way.",
            Span: new Protocol.Span(invocation.SpanStart, invocation.Span.End),
            Severity: "warning"));
    }

    private static void CheckLongMethod(MethodDeclarationSyntax method, Effective t, List<CodeSmell> smells)
    {
        // These names are exempt wherever they appear, matched by exact case-sensitive name, on
        // any class.
        if (ConventionallyLongMethods.Contains(method.Identifier.Text)) return;
        // A block body or `=> expr;` — an abstract or extern method has
        // neither, so there is nothing to measure.
        var body = (SyntaxNode?)method.Body ?? method.ExpressionBody;
        // An abstract, extern or partial-definition method has no body to measure.
        if (body == null) return;
        var lines = LineCount(body);
        // Inclusive limit: a 60-line body passes at the default, and 61 is reported.
        if (lines <= t.MethodLines) return;
        smells.Add(new CodeSmell(
            Id: "cs.longMethod", Title: "Long method",
            Detail: $"{method.Identifier.Text} is {lines} lines long. Methods past ~{t.MethodLines} lines usually hide " +
                    "two or three responsibilities — Extract Method on the coherent blocks makes each testable on its own.",
            Span: SpanOf(method.Identifier), Severity: "info", ActionId: "extractMethod"));
    }

    private static void CheckTooManyParameters(ParameterListSyntax parameters, SyntaxToken identifier, Effective t, List<CodeSmell> smells)
    {
        var count = parameters.Parameters.Count;
        if (count <= t.ParameterCount) return;
        smells.Add(new CodeSmell(
            Id: "cs.tooManyParameters", Title: "Too many parameters",
            Detail: $"{identifier.Text} takes {count} parameters. Past {t.ParameterCount}, call sites become positional " +
                    "guesswork — group the related ones into a parameter object (record) or split the method.",
            Span: SpanOf(parameters), Severity: "info"));
    }

    private static void CheckCtorOverInjection(ConstructorDeclarationSyntax ctor, Effective t, List<CodeSmell> smells)
    {
        var deps = ctor.ParameterList.Parameters.Count;
        if (deps <= t.CtorDependencies) return;
        smells.Add(new CodeSmell(
            Id: "cs.ctorOverInjection", Title: "Constructor over-injection",
            Detail: $"This constructor takes {deps} dependencies. A class needing more than {t.CtorDependencies} services " +
                    "usually does more than one job — split it, or introduce a facade for the cluster that always travels together.",
            Span: SpanOf(ctor.ParameterList), Severity: "warning"));
    }

    private static void CheckEmptyCatch(CatchClauseSyntax katch, List<CodeSmell> smells)
    {
        // Any statement at all, even a single `;`, means the block is not empty for this rule.
        if (katch.Block.Statements.Count > 0) return;
        // A comment-only body is a deliberate silence (`catch { // not fatal }`).
        if (katch.Block.DescendantTrivia().Any(t => t.IsKind(SyntaxKind.SingleLineCommentTrivia) || t.IsKind(SyntaxKind.MultiLineCommentTrivia)))
            return;
        smells.Add(new CodeSmell(
            Id: "cs.emptyCatch", Title: "Empty catch block",
            Detail: "This catch swallows the exception and leaves no trace. Log it, rethrow it, or write a comment saying why silence is correct here.",
            Span: SpanOf(katch.CatchKeyword), Severity: "warning"));
    }

    private static void CheckAsyncVoid(MethodDeclarationSyntax method, List<CodeSmell> smells)
    {
        if (!method.Modifiers.Any(SyntaxKind.AsyncKeyword)) return;
        // Only the `void` keyword matches. An aliased or qualified void is not a
        // PredefinedTypeSyntax and is not checked.
        if (method.ReturnType is not PredefinedTypeSyntax predefined || !predefined.Keyword.IsKind(SyntaxKind.VoidKeyword)) return;
        // Event handlers are legitimately async void — (sender, e) is the tell.
        var parameters = method.ParameterList.Parameters;
        // The shape test is `(anything, *EventArgs)` by text. A two-parameter method whose second
        // type is named `FooEventArgs` is treated as a handler whatever its first parameter is.
        if (parameters.Count == 2 && parameters[1].Type?.ToString().EndsWith("EventArgs", StringComparison.Ordinal) == true)
            return;
        smells.Add(new CodeSmell(
            Id: "cs.asyncVoid", Title: "async void",
            Detail: $"{method.Identifier.Text} is async void: an exception thrown here crashes the process instead of faulting a Task, " +
                    "and no caller can await it. Return Task unless this is a UI event handler.",
            Span: SpanOf(method.ReturnType), Severity: "warning"));
    }

    private static void CheckDeepNesting(BlockSyntax? body, SyntaxToken identifier, Effective t, List<CodeSmell> smells)
    {
        if (body == null) return;
        // Depth starts at 0 for the method body. With the default limit of 4, a fifth nested
        // construct is needed before the method is reported.
        var (depth, node) = DeepestNesting(body, 0);
        // A null node means no nesting construct was found at all, so there is nothing to point
        // at.
        if (depth <= t.NestingDepth || node == null) return;
        smells.Add(new CodeSmell(
            Id: "cs.deepNesting", Title: "Deeply nested code",
            Detail: $"{identifier.Text} nests {depth} levels deep. Guard clauses (Invert If) and Extract Method flatten " +
                    "this — every level is one more thing the reader must hold in their head.",
            Span: SpanOf(node), Severity: "info", ActionId: "extractMethod"));
    }

    private static void CheckLargeClass(ClassDeclarationSyntax cls, Effective t, List<CodeSmell> smells)
    {
        var members = cls.Members.Count;
        var lines = LineCount(cls);
        if (members <= t.ClassMembers && lines <= t.ClassLines) return;
        // When both limits are exceeded, the member count is the one named in the message.
        var size = members > t.ClassMembers ? $"{members} members" : $"{lines} lines";
        // A static class this big is a grab-bag — it has no instance to
        // decompose, so the cure is a split along its concerns.
        if (cls.Modifiers.Any(SyntaxKind.StaticKeyword))
        {
            smells.Add(new CodeSmell(
                Id: "cs.largeClass", Title: "Large static class",
                Detail: cls.Identifier.Text + " has " + size + ". Static classes this size are junk drawers — split it into one class per topic, " +
                        "so the name says what is inside.",
                Span: SpanOf(cls.Identifier), Severity: "info"));
            return;
        }
        smells.Add(new CodeSmell(
            Id: "cs.largeClass", Title: "Large class",
            Detail: cls.Identifier.Text + " has " + size + ". Classes this size accrete unrelated responsibilities — Extract Interface over the coherent slices, " +
                    "then move each behind its own implementation.",
            Span: SpanOf(cls.Identifier), Severity: "info", ActionId: "extractInterface"));
    }

    private static void CheckLockOnThis(LockStatementSyntax lockStatement, List<CodeSmell> smells)
    {
        if (lockStatement.Expression is not ThisExpressionSyntax) return;
        smells.Add(new CodeSmell(
            Id: "cs.lockOnThis", Title: "lock (this)",
            Detail: "`this` is visible to every caller, so any code holding a reference can take the same lock and deadlock you from outside. " +
                    "Lock a private readonly object instead.",
            Span: new Protocol.Span(lockStatement.LockKeyword.SpanStart, lockStatement.CloseParenToken.Span.End),
            Severity: "warning"));
    }

    /// <summary>throw ex; inside its own catch — resets the stack trace to this line, hiding the original throw site.</summary>
    private static void CheckRethrowDestroysStack(ThrowStatementSyntax throwStatement, List<CodeSmell> smells)
    {
        // Only `throw name;` is considered. `throw new ...` and a bare `throw;` have no identifier
        // expression and return here.
        if (throwStatement.Expression is not IdentifierNameSyntax thrown) return;
        var catchClause = throwStatement.Ancestors().OfType<CatchClauseSyntax>().FirstOrDefault();
        // Only the innermost catch is compared. `throw outer;` from a catch nested inside the
        // catch that declared `outer` does not match, and neither does a catch with no variable.
        if (catchClause?.Declaration?.Identifier.Text != thrown.Identifier.Text) return;
        smells.Add(new CodeSmell(
            Id: "cs.rethrowDestroysStack", Title: "throw ex; loses the stack trace",
            Detail: $"`throw {thrown.Identifier.Text};` resets the stack trace to this line — the original throw site disappears from every log. " +
                    "Plain `throw;` rethrows the same exception with the trace intact.",
            Span: new Protocol.Span(throwStatement.SpanStart, throwStatement.Span.End),
            Severity: "warning"));
    }

    private static void CheckLongFile(SyntaxNode root, Effective t, List<CodeSmell> smells)
    {
        var lines = LineCount(root);
        if (lines <= t.FileLines) return;
        // The warning is anchored on the first type in the file. A file with no type declarations
        // gets the empty span at offset 0.
        var first = root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>().FirstOrDefault();
        smells.Add(new CodeSmell(
            Id: "cs.longFile", Title: "Long file",
            Detail: $"This file is {lines} lines long. Files past ~{t.FileLines} lines are hard to navigate — " +
                    "move secondary types into their own files, or split the main one along its responsibilities.",
            Span: first != null ? SpanOf(first.Identifier) : new Protocol.Span(0, 0), Severity: "info"));
    }

    private static void CheckMultipleTopLevelTypes(SyntaxNode root, List<CodeSmell> smells)
    {
        // Nested types inside a class are the normal case; only types that sit
        // directly under the root or a namespace are "top level".
        var topLevel = root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>()
                           .Where(t => t.Parent is CompilationUnitSyntax or BaseNamespaceDeclarationSyntax)
                           .ToList();
        // Two types per file are tolerated, for example a class with its small companion record;
        // the rule starts at three.
        if (topLevel.Count < 3) return;
        smells.Add(new CodeSmell(
            Id: "cs.multipleTypesPerFile", Title: "Several top-level types in one file",
            Detail: $"This file declares {topLevel.Count} top-level types. Finding a type by filename stops working — " +
                    "give each substantial type its own file.",
            Span: SpanOf(topLevel[1].Identifier), Severity: "hint"));
    }

    private static void CheckTodoComments(SyntaxNode root, List<CodeSmell> smells)
    {
        foreach (var trivia in root.DescendantTrivia())
        {
            if (!trivia.IsKind(SyntaxKind.SingleLineCommentTrivia) && !trivia.IsKind(SyntaxKind.MultiLineCommentTrivia)) continue;
            var comment = trivia.ToString();
            var marker = new[] { "TODO", "FIXME", "HACK", "XXX" }.FirstOrDefault(m => comment.Contains(m, StringComparison.Ordinal));
            if (marker == null) continue;
            smells.Add(new CodeSmell(
                Id: "cs.todoComment", Title: marker + " comment",
                Detail: "A " + marker + " is a promise with no due date. Turn it into a tracked work item, or do it now.",
                Span: new Protocol.Span(trivia.SpanStart, trivia.Span.End), Severity: "hint"));
        }
    }

    private static void CheckSwallowedGeneralException(CatchClauseSyntax katch, List<CodeSmell> smells)
    {
        var caught = katch.Declaration?.Type.ToString();
        if (caught is not ("Exception" or "System.Exception")) return;
        // A filter scopes the catch; only a blanket one is suspicious.
        if (katch.Filter is not null) return;
        // Any throw anywhere in the block counts, including a throw of a different exception or
        // one inside a nested lambda.
        if (katch.Block.DescendantNodes().OfType<ThrowStatementSyntax>().Any()) return;     // it rethrows (or at least throws)
        // An empty body is the cs.emptyCatch rule — flagging the same clause twice teaches the reader nothing.
        if (katch.Block.Statements.Count == 0) return;
        smells.Add(new CodeSmell(
            Id: "cs.catchAllSwallowed", Title: "Catch-all without rethrow",
            Detail: "This catches System.Exception and continues. OutOfMemory, corrupted state and cancellation all land here too — " +
                    "catch the specific exceptions you can actually handle, or rethrow after logging.",
            Span: SpanOf(katch.CatchKeyword), Severity: "info"));
    }

    /// <summary>
    /// A field a caller can write directly — <c>public int Count;</c>. There is
    /// no way to validate the write, raise a change event, or keep a cached
    /// value in step: the field is the whole contract, frozen forever.
    /// Auto-properties cost nothing and buy all three options back.
    /// </summary>
    private static void CheckPublicMutableField(FieldDeclarationSyntax field, List<CodeSmell> smells)
    {
        var modifiers = field.Modifiers;
        if (!modifiers.Any(SyntaxKind.PublicKeyword)) return;
        // Static mutable fields are skipped too, so only instance fields are reported.
        if (modifiers.Any(SyntaxKind.ReadOnlyKeyword) || modifiers.Any(SyntaxKind.ConstKeyword) || modifiers.Any(SyntaxKind.StaticKeyword)) return;
        // For `public int a, b;` only the first variable is named, and one smell covers the whole
        // declaration.
        var name = field.Declaration.Variables.FirstOrDefault()?.Identifier.Text ?? "field";
        smells.Add(new CodeSmell(
            Id: "cs.publicField", Title: "Public mutable field",
            Detail: name + " is a public mutable field — anyone can write it, nothing can validate or observe the write. " +
                    "Make it a property (auto-properties cost nothing), or at least readonly.",
            Span: new Protocol.Span(field.Declaration.SpanStart, field.Declaration.Span.End), Severity: "info"));
    }

    /// <summary>
    /// A ternary inside a ternary — <c>a ? (b ? 1 : 2) : 3</c>. The reader has
    /// to parse precedence in their head; a switch expression or a small method
    /// with early returns says the same thing legibly.
    /// </summary>
    private static void CheckNestedTernary(ConditionalExpressionSyntax ternary, List<CodeSmell> smells)
    {
        // For a chain like `a ? b : c ? d : e`, only the outermost conditional reports, so one
        // smell covers the whole chain.
        if (ternary.Parent is ConditionalExpressionSyntax) return;    // report once, at the outermost
        // The condition part is not inspected: a ternary used only as the test of another ternary
        // does not count as nested.
        var nested = ternary.WhenTrue.DescendantNodesAndSelf().OfType<ConditionalExpressionSyntax>().Any()
                     || ternary.WhenFalse.DescendantNodesAndSelf().OfType<ConditionalExpressionSyntax>().Any();
        if (!nested) return;
        smells.Add(new CodeSmell(
            Id: "cs.nestedTernary", Title: "Nested conditional expression",
            Detail: "A ternary inside a ternary reads as a puzzle. A switch expression or a small method with early returns says the same thing legibly.",
            Span: SpanOf(ternary), Severity: "hint"));
    }

    /// <summary>
    /// A numeric literal with no name — <c>if (attempts &gt; 3)</c>. What is
    /// 3? The next reader must guess, and a threshold change needs hunting
    /// across call sites. Const definitions, enum members, attributes, small
    /// numbers and the usual round numbers are left alone: they are usually
    /// not the mystery.
    /// </summary>
    private static void CheckMagicNumber(LiteralExpressionSyntax literal, List<CodeSmell> smells)
    {
        if (!literal.IsKind(SyntaxKind.NumericLiteralExpression)) return;
        // Only literals whose value is an int are checked. `3L`, `3.5` and `3u` are skipped, as is
        // any literal too large for int.
        if (literal.Token.Value is not int magnitude) return;
        // A literal token never carries a sign; `-5` is a unary minus applied to 5, so Abs only
        // normalizes and cannot overflow here.
        if (Math.Abs(magnitude) is 0 or 1 or 2) return;
        if (IsRoundNumber(Math.Abs(magnitude))) return;
        // Magic numbers live in comparisons — argument lists are APIs
        // (SetTimeout(1000), Window(-sec, +sec)), not puzzles.
        if (literal.Parent is not BinaryExpressionSyntax comparison) return;
        if (!comparison.IsKind(SyntaxKind.GreaterThanExpression) && !comparison.IsKind(SyntaxKind.GreaterThanOrEqualExpression)
            && !comparison.IsKind(SyntaxKind.LessThanExpression) && !comparison.IsKind(SyntaxKind.LessThanOrEqualExpression)
            && !comparison.IsKind(SyntaxKind.EqualsExpression) && !comparison.IsKind(SyntaxKind.NotEqualsExpression))
            return;
        // A `const` definition or an enum member IS the named form.
        if (literal.Ancestors().Any(a => a is EnumMemberDeclarationSyntax or AttributeSyntax
                                         || a is FieldDeclarationSyntax { Modifiers: var mods } && mods.Any(SyntaxKind.ConstKeyword)))
            return;
        smells.Add(new CodeSmell(
            Id: "cs.magicNumber", Title: "Magic number",
            Detail: $"What is {magnitude}? A named constant (`const int MaxRetries = {magnitude};`) makes the comparison " +
                    "self-explanatory and gives the next change one place to land.",
            Span: new Protocol.Span(literal.SpanStart, literal.Span.End), Severity: "hint"));
    }

    /// <summary>
    /// Exact matches only. 4 and 60 pass but 5 and 50 are reported, so changing this list shifts
    /// what the rule flags across every file.
    /// </summary>
    private static bool IsRoundNumber(int magnitude) => magnitude is 4 or 8 or 10 or 16 or 24 or 32 or 60 or 64 or 100 or 128 or 255
        or 256 or 512 or 1000 or 1024 or 2048 or 4096 or 10_000 or 100_000 or 1_000_000;

    /// <summary>Deepest nesting (depth, node) anywhere inside <paramref name="node"/>.</summary>
    private static (int Depth, SyntaxNode? Node) DeepestNesting(SyntaxNode node, int depth)
    {
        // The starting node is null, so a subtree with no nesting construct returns the depth
        // passed in and a null node.
        var best = (Depth: depth, Node: (SyntaxNode?)null);
        foreach (var child in node.ChildNodes())
        {
            // A lambda or local function is its own flattening problem — don't
            // charge its nesting to the enclosing method.
            if (child is AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax) continue;
            // An else-if chain nests through the else clause, so `if / else if / else if` scores
            // 1, 2, 3. Switch expressions and ternaries add nothing.
            var childDepth = child is IfStatementSyntax or ForStatementSyntax or ForEachStatementSyntax or WhileStatementSyntax
                or DoStatementSyntax or SwitchStatementSyntax or TryStatementSyntax or UsingStatementSyntax or LockStatementSyntax
                ? depth + 1 : depth;
            // Ties keep the first node found, so the span points at the earliest construct to
            // reach the maximum depth.
            if (childDepth > best.Depth) best = (childDepth, child);
            var inner = DeepestNesting(child, childDepth);
            // The null check keeps the deeper result only when the recursion actually found a
            // construct.
            if (inner.Depth > best.Depth && inner.Node != null) best = inner;
        }
        return best;
    }

    private static int LineCount(SyntaxNode node)
    {
        var span = node.GetLocation().GetLineSpan();
        // Lines are counted inclusively, from the first line of the node to its last, with leading
        // trivia excluded. A node spanning lines 10 to 12 counts as 3.
        return span.EndLinePosition.Line - span.StartLinePosition.Line + 1;
    }

    private static Protocol.Span SpanOf(SyntaxToken token) => new(token.SpanStart, token.Span.End);
    private static Protocol.Span SpanOf(SyntaxNode node) => new(node.SpanStart, node.Span.End);

    /// <summary>Effective thresholds = the defaults, overridden field by field.</summary>
    private sealed record Effective(int MethodLines, int ParameterCount, int CtorDependencies, int NestingDepth,
                                    int ClassMembers, int ClassLines, int FileLines, int Complexity);
}
