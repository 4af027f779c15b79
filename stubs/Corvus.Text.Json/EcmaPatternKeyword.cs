// Part of the stand-in for Corvus.Text.Json (see JsonSchemaEvaluator.cs): JSON Schema's `pattern` is an
// ECMA-262 regular expression, so it is evaluated with Corvus.Ecma262.RegularExpressions rather than
// with JsonSchema.Net's own regex.
using System.Text.Json;
using Corvus.Ecma262.RegularExpressions;
using Json.Schema;

namespace Corvus.Text.Json.RuntimeEvaluator;

internal sealed class EcmaPatternKeyword : IKeywordHandler
{
    public string Name => "pattern";

    public object? ValidateKeywordValue(JsonElement value)
    {
        string? error = "it is not a string";
        return value.ValueKind == JsonValueKind.String && Regex.TryCreate(value.GetString()!, RegexFlags.Unicode, out Regex? regex, out error)
            ? regex
            : throw new JsonSchemaException($"'pattern' must be an ECMA-262 regular expression: {error}.");
    }

    public void BuildSubschemas(KeywordData keyword, BuildContext context)
    {
    }

    public KeywordEvaluation Evaluate(KeywordData keyword, EvaluationContext context) =>
        context.Instance.ValueKind != JsonValueKind.String
            ? KeywordEvaluation.Ignore
            : ((Regex)keyword.Value!).IsMatch(context.Instance.GetString()!)
                ? new KeywordEvaluation { Keyword = Name, IsValid = true }
                : new KeywordEvaluation { Keyword = Name, IsValid = false, Error = "The string does not match the pattern." };
}

/// <summary>
/// Keeps the dialect the evaluator builds: `$schema` names draft 2020-12, which that dialect already is,
/// and would otherwise switch to JsonSchema.Net's own draft 2020-12 keywords.
/// </summary>
internal sealed class KeepDialectKeyword : IKeywordHandler
{
    public string Name => "$schema";

    public object? ValidateKeywordValue(JsonElement value) => null;

    public void BuildSubschemas(KeywordData keyword, BuildContext context)
    {
    }

    public KeywordEvaluation Evaluate(KeywordData keyword, EvaluationContext context) => KeywordEvaluation.Ignore;
}
