/*
 * Keeps a newest-first list of at most 50 activity entries, loaded from a JSON file at
 * construction and rewritten in full after every Add or Clear.
 */
using System.Text.Json;
namespace BraleDex.Services;
public sealed class ActivityStore
{
    private readonly SettingsStore _settings;
    private readonly List<ActivityEntry> _entries = new();
    public ActivityStore(SettingsStore settings) { _settings = settings; Load(); }
    public IReadOnlyList<ActivityEntry> Entries => _entries;
    public void Add(string type, string message)
    {
        _entries.Insert(0, new ActivityEntry { Type = type, Message = message, Timestamp = DateTimeOffset.Now });
        // With 51 entries after an insert, RemoveRange(50, 1) drops only the last and oldest one.
        if (_entries.Count > 50) _entries.RemoveRange(50, _entries.Count - 50);
        Save();
    }
    public void Clear() { _entries.Clear(); Save(); }
    private void Load()
    {
        if (!File.Exists(_settings.ActivityPath)) return;
        try
        {
            var list = JsonSerializer.Deserialize<List<ActivityEntry>>(File.ReadAllText(_settings.ActivityPath));
            // Sorting and taking 50 makes a hand-edited or oversized file match the order and cap
            // that Add keeps.
            if (list != null) { _entries.Clear(); _entries.AddRange(list.OrderByDescending(e => e.Timestamp).Take(50)); }
        }
        catch { _entries.Clear(); }
    }
    private void Save()
    {
        // Creates the app data directory before writing.
        Directory.CreateDirectory(_settings.AppDataDir);
        File.WriteAllText(_settings.ActivityPath, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
    }
}
