/*
 * Runs the first-run diagnostics and records in the app state that they have been done, so the
 * startup route stops opening the diagnostics screen. The report is returned either way; a PC that
 * fails a check is still marked, since the screen has shown the user what to fix.
 */
using FortuneKit.Application.Startup;

namespace FortuneKit.Diagnostics;

public sealed class RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics, IAppStateStore appState)
{
    public DiagnosticsReport Execute()
    {
        var report = diagnostics.Run();
        appState.MarkFirstRunCompleted();
        return report;
    }
}
