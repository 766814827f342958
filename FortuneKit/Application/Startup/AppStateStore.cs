/*
 * Small per-user state that outlives a session: the last PDF folder, whether to ask for a folder
 * on every export (on by default, matching the checked 「作成のたびに保存先を選ぶ」 box), and whether the
 * first-run diagnostics have been done. JsonAppStateStore keeps it in one JSON file, writes it on
 * every change and treats a missing or unreadable file as the defaults.
 */
using System.Text.Json;

namespace FortuneKit.Application.Startup;

public interface IAppStateStore
{
    string? GetLastPdfFolder();
    void SetLastPdfFolder(string folder);
    bool GetAskPdfLocationEachTime();
    void SetAskPdfLocationEachTime(bool value);
    bool IsFirstRunCompleted();
    void MarkFirstRunCompleted();
}

public sealed class JsonAppStateStore(string path) : IAppStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();
    private AppState? _state;

    public string? GetLastPdfFolder() => Read(s => s.LastPdfFolder);

    public void SetLastPdfFolder(string folder) => Write(s => s.LastPdfFolder = folder);

    public bool GetAskPdfLocationEachTime() => Read(s => s.AskPdfLocationEachTime);

    public void SetAskPdfLocationEachTime(bool value) => Write(s => s.AskPdfLocationEachTime = value);

    public bool IsFirstRunCompleted() => Read(s => s.FirstRunCompleted);

    public void MarkFirstRunCompleted() => Write(s => s.FirstRunCompleted = true);

    private T Read<T>(Func<AppState, T> read)
    {
        lock (_gate)
            return read(Load());
    }

    private void Write(Action<AppState> change)
    {
        lock (_gate)
        {
            var state = Load();
            change(state);
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions));
        }
    }

    private AppState Load()
    {
        if (_state is not null)
            return _state;
        try
        {
            _state = File.Exists(path) ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            _state = null;
        }
        return _state ??= new AppState();
    }

    private sealed class AppState
    {
        public string? LastPdfFolder { get; set; }
        public bool AskPdfLocationEachTime { get; set; } = true;
        public bool FirstRunCompleted { get; set; }
    }
}
