using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Sellevio.MonitorFiles;

/// <summary>YAML parser built on YamlDotNet.RepresentationModel (the AST parser).
/// Produces a JsonDocument in which every node carries a pointer -> source position map, so schema errors
/// point at YAML positions rather than at a re-rendered JSON document. YAML 1.2 core schema scalars.</summary>
static partial class YamlReader
{
    /// <summary>Parses YAML text. On failure Document is null and Error/ErrorAt describe the problem;
    /// Marks covers every node it managed to read (used to locate nodes referenced by later diagnostics).</summary>
    public static Result Read(string text)
    {
        Dictionary<string, Mark> marks = new(StringComparer.Ordinal);
        YamlStream stream = [];
        try
        {
            stream.Load(new StringReader(text));
        }
        catch (YamlException exception)
        {
            // The inner exception's message is used when there is one, otherwise the outer one.
            return new Result(null, marks, Messages.YamlSyntax(exception.InnerException?.Message ?? exception.Message),
                new Mark((int)exception.Start.Line, (int)exception.Start.Column));
        }
        if (stream.Documents.Count == 0)
        {
            return new Result(null, marks, Messages.YamlEmpty, new Mark(1, 1));
        }
        if (stream.Documents.Count > 1)
        {
            // The error points at the start of the second document's root.
            Mark at = new((int)stream.Documents[1].RootNode.Start.Line, (int)stream.Documents[1].RootNode.Start.Column);
            return new Result(null, marks, Messages.YamlMultipleDocuments(stream.Documents.Count), at);
        }
        JsonNode? root = Convert(stream.Documents[0].RootNode, "", marks);
        // A root that converts to null, such as a document of just "~", becomes the JSON literal
        // null.
        return new Result(JsonDocument.Parse(root?.ToJsonString() ?? "null"), marks, null, default);
    }

    /// <summary>The position of the node at pointer, or - failing that - its nearest ancestor present.</summary>
    public static Mark Locate(IReadOnlyDictionary<string, Mark> marks, string pointer)
    {
        for (string current = pointer; ; )
        {
            if (marks.TryGetValue(current, out Mark mark))
            {
                return mark;
            }
            if (current.Length == 0)
            {
                return new Mark(1, 1);
            }
            // Drops the last segment, so "/a/0/b" falls back to "/a/0", then "/a", then "". The
            // pointer must be "" or start with "/", or LastIndexOf returns -1 and the range
            // throws.
            current = current[..current.LastIndexOf('/')];
        }
    }

    static JsonNode? Convert(YamlNode node, string pointer, Dictionary<string, Mark> marks)
    {
        // TryAdd keeps the first position stored for a pointer, which for mapping values is the
        // key's.
        marks.TryAdd(pointer, new Mark((int)node.Start.Line, (int)node.Start.Column));
        switch (node)
        {
            case YamlMappingNode mapping:
                JsonObject document = [];
                foreach ((YamlNode key, YamlNode value) in mapping.Children)
                {
                    string name = key is YamlScalarNode keyScalar ? keyScalar.Value ?? "" : key.ToString();
                    // JSON Pointer escaping: "~" must be replaced before "/". For example, "a/b"
                    // becomes "a~1b". In the other order, a literal "~1" would turn into "~01".
                    string childPointer = pointer + "/" + name.Replace("~", "~0", StringComparison.Ordinal)
                        .Replace("/", "~1", StringComparison.Ordinal);
                    // The key's position is recorded before the value is converted, so the TryAdd
                    // at the top of Convert keeps it. Errors about an entry then point at its key
                    // rather than at its value.
                    marks.TryAdd(childPointer, new Mark((int)key.Start.Line, (int)key.Start.Column));
                    document[name] = Convert(value, childPointer, marks);
                }
                return document;
            case YamlSequenceNode sequence:
                JsonArray array = [];
                int index = 0;
                foreach (YamlNode element in sequence.Children)
                {
                    // Sequence elements get 0-based pointer segments.
                    array.Add(Convert(element, $"{pointer}/{index++}", marks));
                }
                return array;
            case YamlScalarNode scalar:
                // Only untagged plain scalars are typed; quoted or explicitly tagged scalars
                // always stay strings.
                return scalar.Style == ScalarStyle.Plain && scalar.Tag.IsEmpty
                    ? Plain(scalar.Value ?? "") : JsonValue.Create(scalar.Value);
            default:
                return JsonValue.Create(node.ToString());
        }
    }

    /// <summary>YAML 1.2 core schema plain scalars: null | true/True/TRUE | false/False/FALSE | integer |
    /// float; everything else stays a string. Quoted scalars never pass through here.</summary>
    static JsonValue? Plain(string value)
    {
        switch (value)
        {
            case "~" or "null" or "Null" or "NULL" or "":
                return null;
            case "true" or "True" or "TRUE":
                return JsonValue.Create(true);
            case "false" or "False" or "FALSE":
                return JsonValue.Create(false);
        }
        // Integers are tried first so that "12" stays an integer. An integer too large for long,
        // such as twenty nines, fails here and becomes a double below.
        if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long integer))
        {
            return JsonValue.Create(integer);
        }
        // The regex guard stops double.TryParse from turning words like "Infinity" or "NaN" into
        // numbers, so they stay strings. It accepts ".5", "5." and "1e3". A number beyond the
        // double range, such as "1e999", has no JSON form and stays a string too.
        if (IsNumber(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
            && double.IsFinite(real))
        {
            return JsonValue.Create(real);
        }
        return JsonValue.Create(value);
    }

    static bool IsNumber(string value)
    {
        return Number().IsMatch(value);
    }

    [GeneratedRegex(@"^[-+]?(\.[0-9]+|[0-9]+(\.[0-9]*)?)([eE][-+]?[0-9]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Number();

    /// <summary>Line and column, both 1-based.</summary>
    public readonly record struct Mark(int Line, int Column);

    /// <summary>On success Document is non-null; on failure Error explains and ErrorAt positions it.</summary>
    public sealed record Result(JsonDocument? Document, IReadOnlyDictionary<string, Mark> Marks,
        string? Error, Mark ErrorAt);
}
