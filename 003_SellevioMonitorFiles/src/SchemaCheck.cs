/*
 * Turns JSON Schema failures for a monitor file into short messages, each paired with the JSON
 * Pointer of the place in the file it is about. The constructor keeps the schema twice: compiled
 * for evaluation, and as a parsed document that is walked by hand. Check runs the evaluator and
 * passes each failing result's document location and schema location to Describe. Describe splits
 * the schema location into segments, resolves the schema node there and chooses a message from the
 * last segment. Human explanations are read from the schema itself, searching upward along the
 * schema path or through local $ref targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

using Corvus.Text.Json;
using Corvus.Text.Json.RuntimeEvaluator;

namespace Sellevio.MonitorFiles;

/// <summary>
/// Schema validation, explained for people who don't read schemas.
///
/// <para>
/// We evaluate the monitor's own JSON Schema at run time rather than generating types
/// from it. The schema is embedded in the tool, so the two cannot drift.
/// </para>
///
/// <para>
/// A schema error is a path and a rule, and that is what it shows. A composed
/// schema rejects a variant more than once, so where several results describe
/// one path we keep the first.
/// </para>
/// </summary>
internal sealed class SchemaCheck
{
    /// <summary>
    /// Compiled once here, so each Check call only evaluates.
    /// </summary>
    private readonly JsonSchemaEvaluator _evaluator;
    /// <summary>
    /// Walked by Resolve to read the value of the failing keyword and any description or $comment
    /// near it.
    /// </summary>
    private readonly JsonDocument _schema;

    public SchemaCheck(string schemaJson)
    {
        // JsonDocument.Parse throws on malformed JSON, so a bad schema fails at construction
        // rather than during a check.
        _schema = JsonDocument.Parse(schemaJson);
        _evaluator = JsonSchemaEvaluator.Compile(schemaJson, new JsonSchemaEvaluatorOptions());
    }

    /// <summary>The schema this tool was built against, embedded in the assembly.</summary>
    public static string EmbeddedSchema()
    {
        using Stream stream = typeof(SchemaCheck).Assembly.GetManifestResourceStream("monitor.v1alpha1.json")
            ?? throw new InvalidOperationException("The monitor schema is not embedded in Sellevio.MonitorFiles.");
        using StreamReader reader = new(stream);
        // A missing resource throws rather than yielding an empty schema.
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Returns an empty list for a valid file; otherwise it returns one (pointer, message) pair per
    /// distinct document location that produced a message, in the collector's order.
    /// </summary>
    public IReadOnlyList<(string Pointer, string Message)> Check(JsonDocument instance)
    {
        // The evaluator takes JSON text, so the root element is serialized back to its raw text.
        string json = instance.RootElement.GetRawText();
        using JsonSchemaResultsCollector collector = JsonSchemaResultsCollector.CreateUnrented(JsonSchemaResultsLevel.Basic);
        if (_evaluator.Evaluate(json, collector))
        {
            // A valid document returns before any results are walked.
            return [];
        }

        List<(string Pointer, string Message)> described = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonSchemaResultsCollector.Result result in collector.EnumerateResults())
        {
            // Matching results carry no error, so only failed ones are described.
            if (!result.IsMatch)
            {
            string pointer = result.GetDocumentEvaluationLocationText();
            string schemaPath = result.GetSchemaEvaluationLocationText();
            string? message = Describe(instance.RootElement, pointer, schemaPath);
            // The pointer is only marked as seen once a message exists, so a result Describe drops
            // does not hide a later one at the same pointer.
            if (message is not null && seen.Add(pointer))
            {
                described.Add((pointer, message));
            }
            }
        }
        return described;
    }

    /// <summary>Say what the schema rejected, in the file's own terms.</summary>
    private string? Describe(JsonElement root, string pointer, string schemaPath)
    {
        List<string> segments = Segments(schemaPath);
        if (segments.Count == 0)
        {
            // An empty schema path leaves no keyword to explain.
            return null;
        }

        JsonElement? schemaAtFailure = Resolve(segments);
        // For a schema path like "#/properties/name/type", the keyword is "type".
        string keyword = segments[^1];
        string location = Label(pointer);
        JsonElement? value = Find(root, pointer);

        // `false` is the schema saying no, most often an unknown field under
        // additionalProperties.
        if (schemaAtFailure is { } schema && schema.ValueKind == JsonValueKind.False)
        {
            // For schema path "#/properties/spec/additionalProperties" and pointer "/spec/extra",
            // this gives UnknownField("extra", "spec").
            if (segments.Count >= 2 && segments[^1] == "additionalProperties")
            {
                return Messages.UnknownField(location, Label(Parent(pointer)));
            }

            // The search for $comment starts two segments up; for segments [properties, spec,
            // properties, old] it starts at [properties, spec].
            return Messages.NotAllowed(location, DescriptionAbove(segments.Count - 2, segments, "$comment"));
        }

        // Keywords outside Leaves yield no message, and the result is skipped in Check.
        if (!Leaves.Contains(keyword))
        {
            return null;
        }

        // Owner is the schema object holding the failing keyword; its description, or the nearest
        // one above it, goes into most messages.
        List<string> owner = segments[..^1];
        string? description = Description(owner);

        return keyword switch
        {
            "required" => Messages.Missing(location, PropertyDescription(owner, location)),
            "type" => Messages.WrongType(location, Kind(value), Expected(schemaAtFailure), description),
            "enum" => Messages.NotOneOf(location, Show(value), schemaAtFailure?.EnumerateArray().Select(e => e.ToString()) ?? []),
            "const" => Messages.NotConst(location, Show(value), schemaAtFailure?.ToString() ?? ""),
            "minimum" or "maximum" or "exclusiveMinimum" or "exclusiveMaximum" =>
                Messages.OutOfRange(location, Show(value), Number(owner, "minimum"), Number(owner, "maximum")),
            "minItems" or "minProperties" or "minLength" =>
                Messages.TooFew(location, Size(value), schemaAtFailure?.GetInt32() ?? 0, description),
            "maxItems" or "maxProperties" or "maxLength" =>
                Messages.TooMany(location, Size(value), schemaAtFailure?.GetInt32() ?? 0, description),
            "uniqueItems" => Messages.Duplicates(location),
            "format" when schemaAtFailure?.GetString() == "regex" => Messages.NotRegex(location),
            "pattern" => Messages.NoMatch(location, Show(value), description),
            _ => Messages.Invalid(location, description),
        };
    }

    private static List<string> Segments(string path)
    {
        // Everything up to and including '#' is dropped; then pointer escapes are undone, "~1"
        // before "~0", so "a~1b" becomes "a/b" and "~01" becomes "~1".
        int hash = path.IndexOf('#', StringComparison.Ordinal);
        return (hash >= 0 ? path[(hash + 1)..] : path)
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal))
            .ToList();
    }

    private JsonElement? Resolve(List<string> segments)
    {
        // Starts at the schema root each time; an empty segment list returns the root itself.
        JsonElement element = _schema.RootElement;
        foreach (string segment in segments)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(segment, out JsonElement next))
            {
                element = next;
            }
            else if (element.ValueKind == JsonValueKind.Array
                && int.TryParse(segment, CultureInfo.InvariantCulture, out int index)
                && index < element.GetArrayLength())
            {
                element = element[index];
            }
            else
            {
                // Any segment that is neither a property name nor an in-range array index ends the
                // walk with null.
                return null;
            }
        }
        return element;
    }

    /// <summary>What the schema says the thing being validated is, written for a person.</summary>
    ///
    /// <remarks>
    /// The schema is where this lives, not the tool, so a change to the contract and its
    /// explanation land together.
    /// </remarks>
    private string? Description(List<string> owner)
    {
        // Searches the owner path from full length up to the root.
        return DescriptionAbove(owner.Count, owner, "description");
    }

    /// <summary>
    /// The nearest explanation at or above this point, of the given kind.
    ///
    /// An explanation may sit on the failing schema itself or on one above it. Walking up
    /// until we find one gives the message the closest one, without the schema ever
    /// changing for this.
    /// </summary>
    private string? DescriptionAbove(int length, List<string> segments, string key)
    {
        // With length 3 this resolves prefixes of 3, 2, 1 and 0 segments, so the root is tried
        // last and each step resolves again from the root.
        for (int size = length; size >= 0; size--)
        {
            if (Resolve(segments.Take(size).ToList()) is { ValueKind: JsonValueKind.Object } owner)
            {
                if (owner.TryGetProperty(key, out JsonElement text))
                {
                    return text.GetString();
                }

                // A description is about the property, and a shared definition's is usually
                // the right one too.
                if (key == "description" && owner.TryGetProperty("$ref", out JsonElement reference)
                    && Referenced(reference.GetString()) is { } target && target.TryGetProperty("description", out JsonElement shared))
                {
                    return shared.GetString();
                }
            }
        }

        return null;
    }

    private string? PropertyDescription(List<string> owner, string field)
    {
        // Looks for the nearest schema at or above the owner whose properties list the field.
        for (int size = owner.Count; size >= 0; size--)
        {
            if (Resolve(owner.Take(size).ToList()) is { ValueKind: JsonValueKind.Object } candidate
                && candidate.TryGetProperty("properties", out JsonElement properties)
                && properties.TryGetProperty(field, out JsonElement property))
            {
                if (property.ValueKind == JsonValueKind.Object && property.TryGetProperty("description", out JsonElement text))
                {
                    return text.GetString();
                }

                if (property.ValueKind == JsonValueKind.Object
                    && property.TryGetProperty("$ref", out JsonElement reference)
                    && Referenced(reference.GetString()) is { } target
                    && target.TryGetProperty("description", out JsonElement shared))
                {
                    return shared.GetString();
                }

                // Once the property is found, a missing description ends the search with null
                // instead of looking higher up.
                return null;
            }
        }

        return null;
    }

    private JsonElement? Referenced(string? reference)
    {
        // Only references of the form "#/..." are resolved, within this same schema document.
        return reference is null || !reference.StartsWith("#/", StringComparison.Ordinal)
            ? null
            : Resolve(Segments(reference));
    }

    private string? Number(List<string> owner, string keyword)
    {
        // Raw text keeps the number as written in the schema, so 1.5 is shown as 1.5.
        return Resolve(owner) is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(keyword, out JsonElement value)
            ? value.GetRawText()
            : null;
    }

    private static string Parent(string pointer)
    {
        // "/spec/extra" gives "/spec"; the root pointer stays empty.
        return pointer.Length == 0 ? "" : pointer[..pointer.LastIndexOf('/')];
    }

    /// <summary>The field a pointer points at, speaking of an entry by its name rather than its index.</summary>
    internal static string Label(string pointer)
    {
        if (pointer.Length == 0)
        {
            // The empty pointer is the document root.
            return "the file";
        }

        string[] parts = pointer.Split('/', StringSplitOptions.None);
        string field = parts[^1].Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
        // "/items/3" splits into ["", "items", "3"] and becomes "items[3]"; "/3" has only two
        // parts and stays "3". The parent name is used unescaped.
        return int.TryParse(field, CultureInfo.InvariantCulture, out _) && parts.Length > 2
            ? $"{parts[^2]}[{field}]"
            : field;
    }

    /// <summary>
    /// Follows a pointer through the instance with the same rules as Resolve; it returns null when
    /// the location does not exist, as for a missing property.
    /// </summary>
    internal static JsonElement? Find(JsonElement root, string pointer)
    {
        JsonElement element = root;
        foreach (string part in pointer.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = part.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement next))
            {
                element = next;
            }
            else if (element.ValueKind == JsonValueKind.Array && int.TryParse(name, CultureInfo.InvariantCulture, out int index) && index < element.GetArrayLength())
            {
                element = element[index];
            }
            else
            {
                return null;
            }
        }
        return element;
    }

    /// <summary>
    /// Shows a value itself: strings quoted, containers summarized, JSON null as "empty", an absent
    /// value as "missing", numbers and booleans raw.
    /// </summary>
    private static string Show(JsonElement? value) => value switch
    {
        null => "missing",
        { ValueKind: JsonValueKind.Object } => "an object",
        { ValueKind: JsonValueKind.Array } => "a list",
        { ValueKind: JsonValueKind.String } v => $"\"{v.GetString()}\"",
        { ValueKind: JsonValueKind.Null } => "empty",
        { } v => v.GetRawText(),
    };

    /// <summary>
    /// Describes a value's kind for type errors, so a string is only "text" while numbers still
    /// show their value.
    /// </summary>
    private static string Kind(JsonElement? value) => value?.ValueKind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "a list",
        JsonValueKind.String => "text",
        JsonValueKind.Number => $"the number {value.Value.GetRawText()}",
        JsonValueKind.True or JsonValueKind.False => value.Value.GetRawText(),
        JsonValueKind.Null => "empty",
        _ => "missing",
    };

    /// <summary>
    /// The type keyword may be one name or a list; ["string", "null"] gives "text or empty".
    /// </summary>
    private static string Expected(JsonElement? type)
    {
        return type switch
        {
            { ValueKind: JsonValueKind.Array } array => string.Join(" or ", array.EnumerateArray().Select(t => DescribeJsonType(t.GetString()))),
            { ValueKind: JsonValueKind.String } t => DescribeJsonType(t.GetString()),
            _ => "something else",
        };
    }

    internal static string DescribeJsonType(string? t) => t switch
    {
        "string" => "text",
        "integer" => "a whole number",
        "number" => "a number",
        "boolean" => "true or false",
        "array" => "a list",
        "object" => "an object",
        "null" => "empty",
        _ => t ?? "something else",
    };

    /// <summary>
    /// A string's size is its .NET Length in UTF-16 code units; missing values and scalars count as
    /// 0.
    /// </summary>
    private static int Size(JsonElement? value) => value?.ValueKind switch
    {
        JsonValueKind.Array => value.Value.GetArrayLength(),
        JsonValueKind.Object => value.Value.EnumerateObject().Count(),
        JsonValueKind.String => value.Value.GetString()!.Length,
        _ => 0,
    };

    /// <summary>
    /// The keywords Describe writes a message for; "oneOf", "anyOf", "not" and "propertyNames" have
    /// no arm of their own and get the generic Invalid message.
    /// </summary>
    private static readonly HashSet<string> Leaves = new(StringComparer.Ordinal)
    {
        "required", "type", "pattern", "enum", "const",
        "minimum", "maximum", "exclusiveMinimum", "exclusiveMaximum",
        "minItems", "maxItems", "minLength", "maxLength", "minProperties", "maxProperties",
        "uniqueItems", "format",
        "oneOf", "anyOf", "not", "propertyNames",
    };
}
