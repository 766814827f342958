/*
 * Keeps the live-cockpit notes of every customer in one indented JSON file, as a map from customer
 * id to that customer's entries in the order they were saved. Load never throws: a missing,
 * unreadable or malformed file reads as no notes. Append, Update and Delete read the file, change
 * one customer's list and write the whole file back, letting read and write errors reach the
 * caller (a file they cannot read is left as it is).
 */
using System.Text.Json;

namespace KyuseiPro.Application.Operations;

/// <summary>鑑定メモ1件。EntryId で更新・削除の対象を特定する。</summary>
public sealed record CockpitNoteEntry(
    DateTimeOffset SavedAt,
    string Theme,
    int ElapsedSeconds,
    string Text,
    string EntryId);

public interface ICockpitNoteStore
{
    IReadOnlyList<CockpitNoteEntry> Load(string customerId);
    void Append(string customerId, CockpitNoteEntry entry);
    /// <summary>同じ EntryId のメモを置き換える。見つからなければ何もしない。</summary>
    void Update(string customerId, CockpitNoteEntry entry);
    void Delete(string customerId, string entryId);
}

public sealed class JsonCockpitNoteStore(string path) : ICockpitNoteStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public IReadOnlyList<CockpitNoteEntry> Load(string customerId)
    {
        try
        {
            return ReadAll().TryGetValue(customerId, out var entries) ? entries : [];
        }
        catch
        {
            // 壊れたファイルはメモ無しとして扱う。
            return [];
        }
    }

    public void Append(string customerId, CockpitNoteEntry entry) =>
        Change(customerId, entries => entries.Add(entry));

    public void Update(string customerId, CockpitNoteEntry entry) =>
        Change(customerId, entries =>
        {
            var index = entries.FindIndex(e => e.EntryId == entry.EntryId);
            if (index >= 0)
            {
                entries[index] = entry;
            }
        });

    public void Delete(string customerId, string entryId) =>
        Change(customerId, entries => entries.RemoveAll(e => e.EntryId == entryId));

    private void Change(string customerId, Action<List<CockpitNoteEntry>> change)
    {
        var all = ReadAll();
        if (!all.TryGetValue(customerId, out var entries))
        {
            entries = [];
            all[customerId] = entries;
        }

        change(entries);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(all, Options));
    }

    // Throws on an unreadable or malformed file, so a change never writes back over notes it
    // could not read.
    private Dictionary<string, List<CockpitNoteEntry>> ReadAll() =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, List<CockpitNoteEntry>>>(File.ReadAllText(path), Options) ?? []
            : [];
}
