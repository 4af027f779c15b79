// Stand-in for the schema evaluator of Corvus.Text.Json, which is not available here. It has only the
// members that Sellevio.MonitorFiles calls, and hands the evaluation to JsonSchema.Net, with `pattern`
// evaluated by Corvus.Ecma262.RegularExpressions (EcmaPatternKeyword.cs).
using System.Text.Json;
using Corvus.Text.Json;
using Json.Schema;

namespace Corvus.Text.Json.RuntimeEvaluator;

public sealed class JsonSchemaEvaluatorOptions;

public sealed class JsonSchemaEvaluator
{
    private readonly JsonSchema _schema;
    private readonly JsonElement _document;

    private JsonSchemaEvaluator(JsonSchema schema, JsonElement document) => (_schema, _document) = (schema, document);

    public static JsonSchemaEvaluator Compile(string schemaJson, JsonSchemaEvaluatorOptions options)
    {
        JsonElement document = JsonDocument.Parse(schemaJson).RootElement;
        BuildOptions build = new() { Dialect = Dialect.Draft202012.With([new EcmaPatternKeyword(), new KeepDialectKeyword()]) };
        return new JsonSchemaEvaluator(JsonSchema.Build(document, build), document);
    }

    public bool Evaluate(string json, JsonSchemaResultsCollector collector)
    {
        JsonElement instance = JsonDocument.Parse(json).RootElement;
        EvaluationResults results = _schema.Evaluate(instance, new EvaluationOptions { OutputFormat = OutputFormat.List });
        IReadOnlyList<EvaluationResults> nodes = results.Details ?? [];
        foreach (EvaluationResults node in nodes)
        {
            string at = node.InstanceLocation.ToString();
            string location = SchemaLocation(node.EvaluationPath.ToString());
            if (node.IsValid)
            {
                collector.Add(new(true, at, "#" + location));
                continue;
            }

            // A failure under a subschema that passed (`not`, `if`, a branch of a passing `anyOf`) is no
            // failure of the document.
            if (nodes.Any(above => above.IsValid && Under(node, above)))
            {
                continue;
            }

            foreach (string keyword in node.Errors?.Keys ?? Enumerable.Empty<string>())
            {
                if (keyword.Length == 0)
                {
                    // A false schema fails as a whole: the location is the false schema itself.
                    collector.Add(new(false, at, "#" + location));
                }
                else if (keyword == "required")
                {
                    // One result for each missing property, at the place where it should be.
                    JsonElement? value = Pointer.Find(instance, at);
                    foreach (JsonElement name in Pointer.Find(_document, location)!.Value.GetProperty("required").EnumerateArray())
                    {
                        if (value is not { ValueKind: JsonValueKind.Object } o || !o.TryGetProperty(name.GetString()!, out _))
                        {
                            collector.Add(new(false, at + "/" + Pointer.Escape(name.GetString()!), $"#{location}/required"));
                        }
                    }
                }
                else
                {
                    collector.Add(new(false, at, $"#{location}/{keyword}"));
                }
            }
        }

        return results.IsValid;
    }

    /// <summary>Whether <paramref name="above"/> stands above <paramref name="node"/> on both its paths.</summary>
    private static bool Under(EvaluationResults node, EvaluationResults above) =>
        node.EvaluationPath.ToString().StartsWith(above.EvaluationPath + "/", StringComparison.Ordinal)
        && (node.InstanceLocation + "/").StartsWith(above.InstanceLocation + "/", StringComparison.Ordinal);

    /// <summary>Where an evaluation path stands in the schema document, following each local <c>$ref</c>.</summary>
    private string SchemaLocation(string evaluationPath)
    {
        string location = "";
        foreach (string segment in evaluationPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            location = segment == "$ref"
                ? Pointer.Find(_document, location)!.Value.GetProperty("$ref").GetString()!.TrimStart('#')
                : location + "/" + segment;
        }

        return location;
    }
}
