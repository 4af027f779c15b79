// Stand-in for the results collector of Corvus.Text.Json; see JsonSchemaEvaluator.cs.
using System.Text.Json;

namespace Corvus.Text.Json;

public enum JsonSchemaResultsLevel
{
    Basic,
}

public sealed class JsonSchemaResultsCollector : IDisposable
{
    private readonly List<Result> _results = [];

    private JsonSchemaResultsCollector()
    {
    }

    public static JsonSchemaResultsCollector CreateUnrented(JsonSchemaResultsLevel level) => new();

    public IEnumerable<Result> EnumerateResults() => _results;

    internal void Add(Result result) => _results.Add(result);

    public void Dispose()
    {
    }

    public readonly record struct Result(bool IsMatch, string DocumentLocation, string SchemaLocation)
    {
        public string GetDocumentEvaluationLocationText() => DocumentLocation;

        public string GetSchemaEvaluationLocationText() => SchemaLocation;
    }
}

internal static class Pointer
{
    public static string Escape(string name) => name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);

    public static JsonElement? Find(JsonElement root, string pointer)
    {
        JsonElement element = root;
        foreach (string part in pointer.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = part.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement next))
            {
                element = next;
            }
            else if (element.ValueKind == JsonValueKind.Array && int.TryParse(name, out int index) && index < element.GetArrayLength())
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
}
