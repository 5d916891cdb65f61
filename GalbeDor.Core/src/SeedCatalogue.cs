/*
 * Builds the content bundle once from the embedded base catalogue, then applies each ledger in the
 * Additions list in order, adding new records and questions or replacing existing ones. Position
 * maps keep each entry's first slot, so a replacement stays where the base or an earlier ledger
 * put it and a new entry is appended. Load returns the cached result, and a missing resource or an
 * incompatible replacement throws InvalidDataException during that first build.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeDor;

public static class SeedCatalogue
{
    /// <summary>
    /// ExecutionAndPublication runs Parse at most once, even when the first calls come in at the
    /// same time; an exception from Parse is cached by Lazy and rethrown on every later Load.
    /// </summary>
    private static readonly Lazy<ContentBundle> Packaged = new(Parse, LazyThreadSafetyMode.ExecutionAndPublication);

    // Later ledgers are explicit point corrections over the packaged base. Each is applied in
    // order and may rely on the curriculum added by the ledgers before it.
    private static readonly (string Resource, string Message)[] Additions =
    [
        ("enhancement.20261101.json", "The curriculum enhancement is missing."),
        ("professional.20261101b.json", "The professional exam-style curriculum is missing."),
        ("morphology.20261104.json", "The morphology curriculum is missing."),
        ("morphology.20261104b.json", "The morphology diagnosis revision is missing."),
        ("morphology.20261104c.json", "The morphology clarity revision is missing."),
        ("ladders.20261104.json", "The capability-ladder curriculum is missing."),
        ("ladders.20261104b.json", "The comparative clarity revision is missing."),
        ("closure.20261104.json", "The grammar and technique gap closure is missing."),
        ("skills.20261104.json", "The lexical-facet, reading and writing curriculum is missing."),
        ("skills.20261104b.json", "The additional spelling curriculum is missing."),
        ("sounds.20261105.json", "The sound-notes revision is missing."),
        ("editorial.20261105.json", "The editorial revision is missing."),
        ("quality.20261110.json", "The quality revision is missing."),
        ("variety.20261114.json", "The variety revision is missing."),
        ("clarity.20261114.json", "The clarity revision is missing."),
        ("depth.20261117.json", "The depth revision is missing.")
    ];

    /// <summary>
    /// Every call returns the same bundle instance, so all callers share its arrays.
    /// </summary>
    public static ContentBundle Load() => Packaged.Value;

    private static ContentBundle Read(string file, string missing)
    {
        // A missing resource yields null, which is turned here into an exception carrying the
        // ledger's own message.
        using var stream = typeof(SeedCatalogue).Assembly.GetManifestResourceStream("GalbeDor.Content." + file)
            ?? throw new InvalidDataException(missing);
        using var reader = new StreamReader(stream);
        return Wire.Decode<ContentBundle>(reader.ReadToEnd());
    }

    private static ContentBundle Parse()
    {
        var bundle = Read("catalogue.v1.json", "The packaged curriculum is missing.");
        var catalogue = new List<CatalogueRecord>(bundle.Records);
        // ToDictionary throws if a base record id appears twice, whereas items below are indexed
        // by assignment, so a repeated base item id maps to its last position.
        var cataloguePositions = catalogue.Select((r, i) => (r.Id, i))
            .ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
        var items = new List<Question>(bundle.Items);
        var itemPositions = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < items.Count; index++) itemPositions[items[index].Id] = index;

        foreach (var (resource, missing) in Additions)
        {
            var addition = Read(resource, missing);

            foreach (var record in addition.Records)
                if (!cataloguePositions.TryGetValue(record.Id, out var position))
                {
                    cataloguePositions[record.Id] = catalogue.Count;
                    catalogue.Add(record);
                }
                else
                {
                    var existing = catalogue[position];
                    // A replacement must raise Version and keep ScopeVersion and Kind. For
                    // example, an existing version 2 followed by a record at version 3 with the
                    // same scope and kind is replaced in place, while a record at version 2
                    // throws.
                    if (record.Version <= existing.Version || record.ScopeVersion != existing.ScopeVersion || record.Kind != existing.Kind)
                        throw new InvalidDataException(resource + ": " + record.Id + " requires a newer compatible record version.");
                    catalogue[position] = record;
                }

            foreach (var item in addition.Items)
                if (!itemPositions.TryGetValue(item.Id, out var position))
                {
                    itemPositions[item.Id] = items.Count;
                    items.Add(item);
                }
                else
                {
                    // Items only need a strictly higher Version; nothing else about them is
                    // compared.
                    if (item.Version <= items[position].Version)
                        throw new InvalidDataException(resource + ": " + item.Id + " reuses an identity without raising its version.");
                    items[position] = item;
                }
        }

        // All other bundle fields come from the base file, and Version is set to 5 whatever the
        // base declared.
        return bundle with { Version = 5, Records = catalogue.ToArray(), Items = items.ToArray() };
    }
}
