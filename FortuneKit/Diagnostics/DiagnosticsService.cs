/*
 * Turns an environment snapshot into the lines of the first-run diagnostics screen and the AI mode
 * to recommend. Each check is OK, 注意 (works, but limited) or NG (the program cannot store data).
 * The local text model wants at least 8 GB of memory, 4 cores and 2 GB free for its model file;
 * below that the offline polisher is recommended.
 */
namespace FortuneKit.Diagnostics;

public enum DiagnosticLevel
{
    Ok,
    Warning,
    Error
}

public sealed record DiagnosticCheck(string Name, DiagnosticLevel Level, string Detail)
{
    public string Line => $"[{Level switch { DiagnosticLevel.Ok => "OK", DiagnosticLevel.Warning => "注意", _ => "NG" }}] {Name}: {Detail}";
}

public sealed record DiagnosticsReport(IReadOnlyList<DiagnosticCheck> Checks, string RecommendedAiMode)
{
    public IReadOnlyList<string> Lines => Checks.Select(c => c.Line).ToList();
    public bool HasErrors => Checks.Any(c => c.Level == DiagnosticLevel.Error);
}

public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

public sealed class DiagnosticsService(IEnvironmentProbe probe) : IDiagnosticsService
{
    public const string LocalAiMode = "ローカルAI（このPCで整文・チャット）";
    public const string OfflineMode = "オフライン整文（定型文のみ）";

    private const long GiB = 1024L * 1024 * 1024;

    public DiagnosticsReport Run()
    {
        var s = probe.Capture();
        var memoryGb = s.TotalMemoryBytes / (double)GiB;
        var freeGb = s.FreeDiskBytes / (double)GiB;
        var checks = new List<DiagnosticCheck>
        {
            new("OS", DiagnosticLevel.Ok, $"{s.OsDescription} ({s.ProcessArchitecture})"),
            new("ランタイム", DiagnosticLevel.Ok, s.RuntimeVersion),
            new("CPU", s.ProcessorCount >= 4 ? DiagnosticLevel.Ok : DiagnosticLevel.Warning, $"{s.ProcessorCount} コア"),
            new("メモリ", s.TotalMemoryBytes >= 8 * GiB ? DiagnosticLevel.Ok : DiagnosticLevel.Warning, $"{memoryGb:0.0} GB"),
            new("データ保存先", s.DataFolderWritable ? DiagnosticLevel.Ok : DiagnosticLevel.Error,
                s.DataFolderWritable ? s.DataFolder : $"{s.DataFolder} に書き込めません"),
            new("空き容量", s.FreeDiskBytes < 0 ? DiagnosticLevel.Warning : freeGb >= 2 ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
                s.FreeDiskBytes < 0 ? "取得できません" : $"{freeGb:0.0} GB"),
            new("暦", s.IsGregorianCalendar ? DiagnosticLevel.Ok : DiagnosticLevel.Warning,
                s.IsGregorianCalendar ? $"{s.CultureName} / 西暦" : $"{s.CultureName} は西暦以外の暦です"),
        };
        var canRunLocalAi = s.TotalMemoryBytes >= 8 * GiB && s.ProcessorCount >= 4 && freeGb >= 2;
        return new DiagnosticsReport(checks, canRunLocalAi ? LocalAiMode : OfflineMode);
    }
}
