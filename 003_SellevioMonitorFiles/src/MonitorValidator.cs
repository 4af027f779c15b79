/*
 * Validates a batch of monitor files in stages. Each file's YAML is read and checked against a
 * JSON schema, and only files with no schema problems get the per-field checks on their spec.
 * Every file that yields a workspace/name key then joins the cross-file checks for duplicate
 * names, missing dependencies and dependency cycles. Each diagnostic carries a source, a JSON
 * pointer, and a line and column found from the YAML marks through a closure kept on the parsed
 * entry. A file counts as valid only if it passed the schema and no diagnostic in the batch names
 * its source.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Sellevio.MonitorFiles;

/// <summary>Validates monitor files: schema, per-file semantics, cross-file checks.</summary>
public sealed partial class MonitorValidator
{
    public const string TelemetryName = "Sellevio.MonitorFiles";

    /// <summary>
    /// Built on first use of Default from the embedded schema, then reused by every caller of
    /// Default.
    /// </summary>
    private static readonly Lazy<MonitorValidator> Shared = new(() => new MonitorValidator(SchemaCheck.EmbeddedSchema()));
    private static readonly ActivitySource Activities = new(TelemetryName);
    private static readonly Meter Meter = new(TelemetryName);
    private static readonly Counter<long> Found = Meter.CreateCounter<long>(
        "sellevio.monitor_files.diagnostics", "{diagnostic}", "Problems found in monitor files, by rule.");
    /// <summary>
    /// Both bounds are inclusive: an interval of exactly 30 seconds or 1 hour passes, while 29
    /// seconds fails.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxInterval = TimeSpan.FromHours(1);

    private readonly SchemaCheck _schema;

    /// <summary>
    /// Lets a caller supply a different schema text; Default always uses the embedded one.
    /// </summary>
    internal MonitorValidator(string schemaJson) => _schema = new SchemaCheck(schemaJson);

    public static MonitorValidator Default => Shared.Value;

    /// <param name="existing">
    /// Resource names outside this batch that a dependency may reference.
    /// </param>
    public MonitorValidation Validate(
        IReadOnlyCollection<MonitorFile> files,
        IReadOnlySet<MonitorKey>? existing = null)
    {
        ArgumentNullException.ThrowIfNull(files);

        using var activity = Activities.StartActivity("monitor_files.validate", ActivityKind.Internal);
        activity?.SetTag("sellevio.monitor_files.count", files.Count);

        var all = new List<MonitorDiagnostic>();
        var parsed = new List<Parsed>();
        foreach (var file in files)
        {
            var (diagnostics, entry) = ValidateFile(file);
            all.AddRange(diagnostics);
            if (entry is not null) parsed.Add(entry);
        }

        // With no existing set, every dependency must resolve to a monitor within this batch.
        all.AddRange(CheckSet(parsed, existing ?? new HashSet<MonitorKey>()));

        // Exclusion is by source, so a cross-file diagnostic also invalidates a file. With a
        // duplicate name, only the later file gets the diagnostic, so the first owner can still be
        // valid.
        var invalid = all.Select(d => d.Source).ToHashSet(StringComparer.Ordinal);
        var valid = parsed
            .Where(p => p.SchemaValid && !invalid.Contains(p.File.Source))
            .Select(p => new ValidMonitor(p.File.Source, p.Key, p.Document.RootElement.Clone()))
            .ToList();
        // Each valid root is a clone, so the parsed documents are done with here.
        foreach (var p in parsed) p.Document.Dispose();

        // Adds one count per distinct rule; when there are no diagnostics the counter is not
        // touched.
        foreach (var group in all.GroupBy(d => d.Rule))
            Found.Add(group.Count(), new KeyValuePair<string, object?>("sellevio.monitor_files.rule", group.Key));
        activity?.SetTag("sellevio.monitor_files.diagnostics", all.Count);

        return new MonitorValidation(valid, all);
    }

    /// <summary>
    /// Returns an entry only when a key can be read, so a keyless file still reports diagnostics
    /// but is left out of the cross-file checks.
    /// </summary>
    private (List<MonitorDiagnostic> Diagnostics, Parsed? Entry) ValidateFile(MonitorFile file)
    {
        var diagnostics = new List<MonitorDiagnostic>();
        var yaml = YamlReader.Read(file.Text);
        if (yaml.Document is null)
        {
            // A YAML parse failure gives one diagnostic with an empty pointer at the reader's
            // error position, and no later checks run.
            diagnostics.Add(new MonitorDiagnostic(
                file.Source, "", yaml.ErrorAt.Line, yaml.ErrorAt.Column, MonitorRules.Yaml, yaml.Error!));
            return (diagnostics, null);
        }

        var root = yaml.Document.RootElement;
        // Resolves a pointer to a line and column through the YAML marks. It is stored on the
        // entry so that CheckSet can place its diagnostics later.
        MonitorDiagnostic At(string pointer, string rule, string message)
        {
            var mark = YamlReader.Locate(yaml.Marks, pointer);
            return new MonitorDiagnostic(file.Source, pointer, mark.Line, mark.Column, rule, message);
        }

        foreach (var (pointer, message) in _schema.Check(yaml.Document))
            diagnostics.Add(At(pointer, MonitorRules.Schema, message));

        var key = KeyOf(root);
        // CheckFields reads properties with GetProperty, which throws when a property is absent,
        // so it runs only when the schema reported nothing.
        var schemaValid = diagnostics.Count == 0;
        if (schemaValid)
            diagnostics.AddRange(CheckFields(root.GetProperty("spec")).Select(d => At(d.Pointer, d.Rule, d.Message)));
        // Only documents without a key are disposed here; a document held by an entry stays open
        // until Validate clones the valid roots.
        if (key is null) yaml.Document.Dispose();
        return (diagnostics, key is null ? null : new Parsed(file, key, yaml.Document, schemaValid, At));
    }

    /// <summary>
    /// Per-file constraints the schema cannot express: interval range, quorum, regions per
    /// severity and secret references.
    /// </summary>
    internal static IEnumerable<(string Pointer, string Rule, string Message)> CheckFields(JsonElement spec)
    {
        // Heartbeat monitors skip the interval, quorum and severity checks.
        if (spec.GetProperty("type").GetString() != "heartbeat")
        {
            // An interval that does not parse yields nothing here; "10s" would parse below 30
            // seconds and be reported.
            if (Duration.TryParse(spec.GetProperty("interval").GetString(), out var interval)
                && (interval < MinInterval || interval > MaxInterval))
                yield return ("/spec/interval", MonitorRules.IntervalRange, Messages.Interval(interval));

            var regions = spec.GetProperty("regions").GetArrayLength();
            // The quorum may equal the region count; quorum 3 with 2 regions is reported.
            if (spec.TryGetProperty("quorum", out var quorum) && quorum.GetInt64() > regions)
                yield return ("/spec/quorum", MonitorRules.QuorumRegions, Messages.Quorum(quorum.GetInt64(), regions));

            var severity = spec.GetProperty("severity").GetString();
            // sev1 and sev2 monitors need at least two regions.
            if ((severity == "sev1" || severity == "sev2") && regions < 2)
                yield return ("/spec/regions", MonitorRules.SeverityRegions, Messages.SeverityRegions(severity!, regions));
        }

        // Secrets: declared values are references; interpolations name declared entries.
        var declared = new HashSet<string>(StringComparer.Ordinal);
        if (spec.TryGetProperty("secrets", out var secrets))
            foreach (var property in secrets.EnumerateObject())
            {
                // A name is declared even when its value fails the scheme check, so its uses are
                // not also reported as undeclared.
                declared.Add(property.Name);
                if (!property.Value.GetString()!.StartsWith("kv://", StringComparison.Ordinal))
                    yield return (
                        "/spec/secrets/" + property.Name,
                        MonitorRules.SecretReference,
                        Messages.SecretScheme(property.Name));
            }

        // Each undeclared placeholder occurrence gives its own diagnostic, so a name used twice in
        // one value is reported twice.
        foreach (var (pointer, value) in SecretUses(spec))
            foreach (Match match in SecretPlaceholder().Matches(value))
            {
                var name = match.Groups["name"].Value;
                if (!declared.Contains(name))
                    yield return (pointer, MonitorRules.SecretReference, Messages.SecretUndeclared(name, SchemaCheck.Label(pointer)));
            }
    }

    /// <summary>Every place a secret placeholder may appear.</summary>
    private static IEnumerable<(string Pointer, string Value)> SecretUses(JsonElement spec)
    {
        // Header and metadata names are escaped as JSON pointer tokens. "~" is escaped before "/"
        // because the reverse order would turn the "~1" written for "/" into "~01". For example,
        // "a/b" becomes "a~1b".
        foreach (var (block, map) in new[] { ("http", "headers"), ("websocket", "headers"), ("grpc", "metadata") })
        {
            if (spec.TryGetProperty(block, out var section) && section.TryGetProperty(map, out var headers))
                foreach (var property in headers.EnumerateObject())
                    yield return (
                        $"/spec/{block}/{map}/{property.Name.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal)}",
                        property.Value.GetString() ?? "");
        }

        // Only the http block has a body to scan.
        if (spec.TryGetProperty("http", out var http) && http.TryGetProperty("body", out var body))
            yield return ("/spec/http/body", body.GetString() ?? "");
    }

    /// <summary>Cross-file: name uniqueness and the dependency graph.</summary>
    private static IEnumerable<MonitorDiagnostic> CheckSet(
        IReadOnlyList<Parsed> parsed,
        IReadOnlySet<MonitorKey> existing)
    {
        // The first entry in batch order owns a key, and each later entry with that key is
        // reported against the owner's source.
        var owners = new Dictionary<MonitorKey, Parsed>();
        foreach (var entry in parsed)
            if (!owners.TryAdd(entry.Key, entry))
                yield return entry.At(
                    "/metadata/name",
                    MonitorRules.DuplicateName,
                    Messages.DuplicateName(entry.Key, owners[entry.Key].File.Source));

        var graph = new Dictionary<MonitorKey, (Parsed Entry, List<(string Name, int Index)> Deps)>();
        // The graph holds only schema-valid owners, because other documents may lack the shape
        // that dependsOn is read from.
        foreach (var entry in parsed.Where(p => p.SchemaValid && owners[p.Key] == p))
        {
            var deps = new List<(string, int)>();
            var spec = entry.Document.RootElement.GetProperty("spec");
            if (spec.TryGetProperty("dependsOn", out var array))
            {
                // The index is the item's position in dependsOn, which the diagnostic pointers
                // use.
                var i = 0;
                foreach (var item in array.EnumerateArray())
                    deps.Add((item.GetString()!, i++));
            }

            graph[entry.Key] = (entry, deps);
        }

        foreach (var (key, (entry, deps)) in graph)
            foreach (var (name, index) in deps)
            {
                // A dependency name resolves in the depending monitor's own workspace.
                var target = key with { Name = name };
                // A self-reference is reported as a cycle and skipped, so it never reaches the
                // graph search.
                if (target == key)
                {
                    yield return entry.At(
                        $"/spec/dependsOn/{index}", MonitorRules.DependencyCycle, Messages.DependencySelf(name));
                    continue;
                }

                // Any keyed file in the batch satisfies a dependency, even one that failed the
                // schema.
                if (!owners.ContainsKey(target) && !existing.Contains(target))
                    yield return entry.At(
                        $"/spec/dependsOn/{index}",
                        MonitorRules.DependencyMissing,
                        Messages.DependencyMissing(name, key.Workspace));
            }

        // The edge lists drop self-references and targets outside the graph, so Cycles only looks
        // up keys it was given.
        foreach (var cycle in Cycles(graph.ToDictionary(
                     p => p.Key,
                     p => p.Value.Deps
                         .Select(d => p.Key with { Name = d.Name })
                         .Where(t => t != p.Key && graph.ContainsKey(t))
                         .ToList())))
        {
            // The cycle is reported on its first key, at the first dependsOn item naming the next
            // key in the cycle.
            var (entry, deps) = graph[cycle[0]];
            var index = deps.First(d => d.Name == cycle[1].Name).Index;
            yield return entry.At(
                $"/spec/dependsOn/{index}", MonitorRules.DependencyCycle, Messages.DependencyCycle(cycle.Select(k => k.Name)));
        }
    }

    /// <summary>
    /// Cycles found by a depth-first search, each reported once, rotated to start at its least
    /// name and closed with its first key.
    /// </summary>
    internal static IEnumerable<List<MonitorKey>> Cycles(IReadOnlyDictionary<MonitorKey, List<MonitorKey>> edges)
    {
        // Visit recurses, so the stack depth grows with the longest dependency chain.
        var state = new Dictionary<MonitorKey, int>(); // 0 = unseen, 1 = on the path, 2 = finished
        var stack = new List<MonitorKey>();
        var found = new List<List<MonitorKey>>();
        var reported = new HashSet<string>(StringComparer.Ordinal);

        void Visit(MonitorKey node)
        {
            state[node] = 1;
            stack.Add(node);
            // Neighbours are visited by name and roots by workspace then name, which keeps the
            // results in a fixed order.
            foreach (var next in edges[node].OrderBy(k => k.Name, StringComparer.Ordinal))
            {
                if (!state.TryGetValue(next, out var visited))
                    Visit(next);
                else if (visited == 1)
                {
                    // For stack [b, c, a] and an edge a→b, the path is [b, c, a]. The least name,
                    // a, is at index 2, so the path rotates to [a, b, c] and closes as [a, b, c,
                    // a].
                    var path = stack.Skip(stack.IndexOf(next)).ToList();
                    var start = path.IndexOf(path.MinBy(k => k.Name, StringComparer.Ordinal)!);
                    var cycle = path.Skip(start).Concat(path.Take(start)).ToList();
                    cycle.Add(cycle[0]);
                    // The joined keys of the rotated cycle identify it, so reaching the same cycle
                    // from another node does not report it again.
                    if (reported.Add(string.Join("|", cycle)))
                        found.Add(cycle);
                }
            }

            // A finished node is never visited again from later roots.
            stack.RemoveAt(stack.Count - 1);
            state[node] = 2;
        }

        foreach (var key in edges.Keys.OrderBy(k => k.Workspace, StringComparer.Ordinal)
                     .ThenBy(k => k.Name, StringComparer.Ordinal))
            if (!state.ContainsKey(key))
                Visit(key);

        return found;
    }

    /// <summary>
    /// Checks each value's kind itself because it runs whether or not the schema passed. It returns
    /// null unless both metadata.name and spec.workspace are strings.
    /// </summary>
    private static MonitorKey? KeyOf(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("metadata", out var metadata) || metadata.ValueKind != JsonValueKind.Object
            || !metadata.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("spec", out var spec) || spec.ValueKind != JsonValueKind.Object
            || !spec.TryGetProperty("workspace", out var workspace) || workspace.ValueKind != JsonValueKind.String)
            return null;
        return new MonitorKey(workspace.GetString()!, name.GetString()!);
    }

    /// <summary>
    /// Holds the open parsed document and the locating closure from ValidateFile for use by
    /// CheckSet.
    /// </summary>
    private sealed record Parsed(
        MonitorFile File,
        MonitorKey Key,
        JsonDocument Document,
        bool SchemaValid,
        Func<string, string, string, MonitorDiagnostic> Locate)
    {
        public MonitorDiagnostic At(string pointer, string rule, string message)
            => Locate(pointer, rule, message);
    }

    /// <summary>
    /// Matches only ${secrets.NAME}, where NAME is letters, digits or underscores; other forms are
    /// not checked.
    /// </summary>
    [GeneratedRegex(@"\$\{secrets\.(?<name>[A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex SecretPlaceholder();
}
