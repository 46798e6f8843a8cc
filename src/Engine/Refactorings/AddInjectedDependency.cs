using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Torvelia.Engine.Conventions;
using Torvelia.Protocol;

namespace Torvelia.Engine.Refactorings;

/// <summary>
/// Writes a <c>readonly</c> field, extends the constructor, documents the new parameter, and
/// assigns the field.
///
/// Every one of those is a separate place to get wrong, and a missed assignment, an undocumented
/// parameter, or a field that shadows rather than adopts what the class already does is worse than
/// no refactoring at all — it compiles. Every offset below is computed from a parse, never guessed,
/// and a file with syntax errors is refused outright.
/// </summary>
public static class AddInjectedDependency
{
    public const string Id = "cs.addInjectedDependency";

    public static RefactorPlan Execute(
        string uri,
        string text,
        int version,
        int caret,
        string serviceType,
        string? serviceNamespace,
        string? documentation,
        CsharpConventions config)
    {
        var preconditions = new List<PreconditionResult>();
        var warnings = new List<PlanWarning>();
        // The snapshot records the uri, version and a hash of exactly the text that was parsed, so
        // the offsets refer to that text.
        var snapshot = new FileSnapshot(uri, version, Hash.Sha256(text));

        var tree = CSharpSyntaxTree.ParseText(text);
        var root = (CompilationUnitSyntax)tree.GetRoot();
        // This is true only when the parse reports no error-severity diagnostics. Every offset
        // computed later depends on that parse being sound.
        var parsed = !tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error);
        preconditions.Add(new PreconditionResult("noSyntaxErrors",
            "The file parses without syntax errors", parsed,
            parsed ? null
                : "The file has syntax errors, so every offset here would be a guess. Fix them first.",
            null));
        if (!parsed)
        {
            return Refuse(uri, preconditions, warnings, snapshot);
        }

        // Ordering by start offset, latest first, picks the innermost class containing the caret,
        // because a nested class always starts after the class that encloses it.
        var cls = root.DescendantNodes().OfType<ClassDeclarationSyntax>()
            .Where(c => c.Span.Contains(caret))
            .OrderByDescending(c => c.Span.Start)
            .FirstOrDefault();
        preconditions.Add(new PreconditionResult("insideClass", "The caret is inside a class",
            cls is not null,
            cls is null ? "Place the caret inside the class that should receive the dependency." : null,
            null));
        if (cls is null)
        {
            return Refuse(uri, preconditions, warnings, snapshot);
        }

        // Static constructors are excluded because they cannot take parameters. Only instance
        // constructors count toward the single-constructor rule.
        var constructors = cls.Members.OfType<ConstructorDeclarationSyntax>()
            .Where(c => !c.Modifiers.Any(SyntaxKind.StaticKeyword)).ToList();
        preconditions.Add(new PreconditionResult("singleConstructor",
            "The class has exactly one instance constructor",
            constructors.Count == 1,
            constructors.Count switch
            {
                0 => $"{cls.Identifier.Text} has no constructor to add a parameter to.",
                1 => null,
                _ => $"{cls.Identifier.Text} has {constructors.Count} constructors; which one should take "
                   + "the dependency is a decision, not a default."
            },
            null));
        if (constructors.Count != 1)
        {
            return Refuse(uri, preconditions, warnings, snapshot);
        }
        var constructor = constructors[0];

        var style = ClassStyle.Detect(cls, text, config);
        var field = style.FieldName(serviceType);

        // The type is matched by its source text, so "ILogger" and a namespace-qualified spelling
        // of the same type count as different.
        var existing = cls.Members.OfType<FieldDeclarationSyntax>()
            .Any(f => f.Declaration.Type.ToString() == serviceType);
        preconditions.Add(new PreconditionResult("notAlreadyInjected",
            serviceType + " is not already injected", !existing,
            existing
                ? $"{cls.Identifier.Text} already has a field of type {serviceType}; use it instead of adding a second."
                : null,
            null));
        if (existing)
        {
            return Refuse(uri, preconditions, warnings, snapshot);
        }

        // A type that something constructs by hand is a different problem this cannot fix with a field.
        var constructions = root.DescendantNodes().OfType<ObjectCreationExpressionSyntax>()
            .Where(o => o.Type.ToString() == cls.Identifier.Text)
            .ToList();
        preconditions.Add(new PreconditionResult("noManualConstruction",
            "Nothing in this file constructs " + cls.Identifier.Text + " by hand",
            constructions.Count == 0,
            constructions.Count == 0 ? null
                : $"{constructions.Count} call site(s) construct {cls.Identifier.Text} directly. Adding "
                + "a parameter would break them, and there is no correct value to pass — resolve those first.",
            constructions.Count == 0 ? null : new EditLocation(uri,
                new Span(constructions[0].SpanStart, constructions[0].Span.End))));
        if (constructions.Count > 0)
        {
            return Refuse(uri, preconditions, warnings, snapshot);
        }

        // ---- planning
        string indent = style.Indent, eol = style.Eol;
        // Members are written one indent level deeper than the class, and constructor parameters
        // and body statements two levels deeper.
        int classLine = text.LastIndexOf('\n', Math.Max(0, cls.SpanStart - 1)) + 1;
        string closeIndent = text[classLine..cls.SpanStart] + indent;
        var ops = new List<EditOp>();

        if (!string.IsNullOrWhiteSpace(serviceNamespace))
        {
            // No edit is added when the helper returns null.
            var use = UsingInserter.Insert(root, text, serviceNamespace, eol, uri);
            if (use is not null)
            {
                ops.Add(use);
            }
        }

        // Fields go after the last existing field, or at the top of a class with none.
        var lastField = cls.Members.OfType<FieldDeclarationSyntax>().LastOrDefault();
        // Span.End stops before trailing trivia, so the new text lands right after the semicolon
        // or brace and must begin with its own line break.
        int fieldInsert = lastField is not null
            ? lastField.Span.End
            : cls.OpenBraceToken.Span.End;

        // When no documentation is supplied, the text falls back to something like "The order
        // repository." The same text is used for both the field summary and the <param> tag.
        string doc = string.IsNullOrWhiteSpace(documentation)
            ? "The " + Humanise(serviceType.Split('<')[0].Split('.')[^1]) + "." : documentation;

        var fieldText = new StringBuilder();
        // The field text starts with eol because the insertion point sits before the existing line
        // ending.
        fieldText.Append(eol);                      // end the line the brace or last field finished
        if (lastField is null)
        {
            fieldText.Append(eol);                  // a blank line between brace and first member
        }
        if (style.DocumentsFields)
        {
            fieldText.Append(closeIndent).Append("/// <summary>").Append(doc).Append("</summary>").Append(eol);
        }
        fieldText.Append(closeIndent).Append("private readonly ")
            .Append(serviceType).Append(' ').Append(field).Append(';');

        ops.Add(new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Span(fieldInsert, fieldInsert),
            Text = fieldText.ToString(),
            Reason = "add the " + field + " field"
        });

        // The new parameter goes after the last existing one.
        var parameters = constructor.ParameterList.Parameters;
        // The parameter and its <param> tag use the field name without its underscore, so they
        // match the assignment written below.
        string label = serviceType + " " + TrimUnderscore(field);
        int paramInsert;
        string paramText;
        if (parameters.Count == 0)
        {
            // With an empty parameter list, the parameter goes straight after "(" with no leading
            // comma.
            paramInsert = constructor.ParameterList.OpenParenToken.Span.End;
            paramText = label;
        }
        else
        {
            paramInsert = parameters[^1].Span.End;
            // In the multi-line style, each parameter sits on its own line three indents deep, so
            // the comma ends the previous line.
            paramText = style.MultiLineConstructor
                ? "," + eol + closeIndent + indent + label
                : ", " + label;
        }
        ops.Add(new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Span(paramInsert, paramInsert),
            Text = paramText,
            Reason = "add the constructor parameter"
        });

        // Documentation for the new parameter, where the constructor has some.
        var ctorDoc = FindDocComment(constructor);
        if (ctorDoc.HasValue)
        {
            // The tag goes after the last </param> tag, or after </summary> when there are no
            // param tags. The value -1 means neither tag exists, and then no tag is written.
            int insertAt = LastParamTagEnd(ctorDoc.Value, text) ?? SummaryEnd(ctorDoc.Value, text) ?? -1;
            if (insertAt >= 0)
            {
                ops.Add(new EditOp
                {
                    Op = "replace",
                    Uri = uri,
                    Span = new Span(insertAt, insertAt),
                    Text = $"{eol}{closeIndent}/// <param name=\"{TrimUnderscore(field)}\">{doc}</param>",
                    Reason = "document the new parameter"
                });
            }
        }
        else if (style.DocumentsFields)
        {
            warnings.Add(new PlanWarning(
                cls.Identifier.Text + "'s constructor has no XML documentation, so no <param> tag was added. "
                + "The class documents its fields, so the constructor probably should be documented too.", null));
        }

        // Assignment, after the last existing assignment or at the top of the body.
        var body = constructor.Body;
        // This check comes after edits have been planned, but Refuse returns no edits, so none of
        // the planned edits ever reach the caller.
        if (body is null)
        {
            // An expression-bodied constructor has no statement list to append to.
            preconditions.Add(new PreconditionResult("constructorHasBody",
                "The constructor has a body to assign into", false,
                "An expression-bodied constructor cannot take another assignment without being rewritten.", null));
            return Refuse(uri, preconditions, warnings, snapshot);
        }

        var lastAssign = body.Statements.LastOrDefault(s =>
            s is ExpressionStatementSyntax es && es.Expression is AssignmentExpressionSyntax);
        // The assignment goes after the last assignment statement in the body, even when other
        // statements follow it. With no assignments, it goes at the top of the body.
        int assignInsert = lastAssign is not null ? lastAssign.Span.End : body.OpenBraceToken.Span.End;
        string bodyIndent = closeIndent + indent;

        ops.Add(new EditOp
        {
            Op = "replace",
            Uri = uri,
            Span = new Span(assignInsert, assignInsert),
            Text = $"{eol}{bodyIndent}{style.Access(field)} = {TrimUnderscore(field)};",
            Reason = "assign the field"
        });

        // This warning is added to every successful plan, which is why the status is
        // availableWithWarnings rather than plain available.
        warnings.Add(new PlanWarning(
            $"Whether {serviceType} is registered in the DI container was not verified — that needs the "
            + "workspace index. If it is missing, the application will compile and then fail to start.", null));

        // The count of edits is ops.Count, and the primary location is the field insertion point.
        return new RefactorPlan(Id, "Inject " + serviceType, "availableWithWarnings", 0, "sameFile",
            preconditions, ops, warnings, new[] { snapshot }, ops.Count,
            new[] { new EditLocation(uri, new Span(fieldInsert, fieldInsert)) });
    }

    /// <summary>
    /// For example, "_logger" becomes "logger", and a name without a leading underscore is returned
    /// unchanged.
    /// </summary>
    private static string TrimUnderscore(string name) =>
        name.StartsWith("_", StringComparison.Ordinal) ? name[1..] : name;

    /// <summary>"IFoo" reads as "foo"; compound names keep their words readable in prose.</summary>
    private static string Humanise(string typeName)
    {
        // The leading "I" is dropped only when an uppercase letter follows it, so
        // "IOrderRepository" becomes "order repository" while "Item" stays "item".
        var trimmed = typeName.StartsWith("I", StringComparison.Ordinal) && typeName.Length > 1
                      && char.IsUpper(typeName[1])
            ? typeName[1..] : typeName;
        // The lookbehind keeps the first letter from getting a leading space, so every later
        // capital starts a new word before everything is lowercased.
        return System.Text.RegularExpressions.Regex.Replace(trimmed, "(?<!^)([A-Z])", " $1")
            .ToLowerInvariant();
    }

    private static SyntaxTrivia? FindDocComment(SyntaxNode node)
    {
        // Only the first documentation comment in the leading trivia is used.
        foreach (var trivia in node.GetLeadingTrivia())
        {
            if (trivia.IsKind(SyntaxKind.SingleLineDocumentationCommentTrivia)
                || trivia.IsKind(SyntaxKind.MultiLineDocumentationCommentTrivia))
            {
                return trivia;
            }
        }
        return null;
    }

    /// <summary>After the last <c>&lt;/param&gt;</c> inside a doc comment, where a new tag belongs.</summary>
    private static int? LastParamTagEnd(SyntaxTrivia doc, string text)
    {
        // FullSpan covers the whole comment. Indexes found in the substring are turned back into
        // file offsets by adding span.Start.
        var span = doc.FullSpan;
        string body = text[span.Start..span.End];
        const string tag = "</param>";
        int i = body.LastIndexOf(tag, StringComparison.Ordinal);
        return i < 0 ? null : span.Start + i + tag.Length;
    }

    private static int? SummaryEnd(SyntaxTrivia doc, string text)
    {
        var span = doc.FullSpan;
        string body = text[span.Start..span.End];
        const string tag = "</summary>";
        int i = body.LastIndexOf(tag, StringComparison.Ordinal);
        return i < 0 ? null : span.Start + i + tag.Length;
    }

    private static RefactorPlan Refuse(string uri, List<PreconditionResult> preconditions,
                                       List<PlanWarning> warnings, FileSnapshot snapshot) =>
        new(Id, "Inject dependency", "unavailable", 0, "sameFile",
            preconditions, Array.Empty<EditOp>(), warnings, new[] { snapshot }, null, null);
}
