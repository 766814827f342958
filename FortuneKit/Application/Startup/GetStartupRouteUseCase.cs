/*
 * Decides the opening screen: the first-run diagnostics until they have run once on this PC, then
 * the activation screen while the program is neither activated nor allowed to run as a trial, and
 * otherwise the dashboard. The licence facts come from the caller (the shell knows them from the
 * licence status), the first-run fact from the app state store.
 */
namespace FortuneKit.Application.Startup;

public enum StartupRoute
{
    FirstRunDiagnostics,
    Activation,
    Dashboard
}

public sealed class GetStartupRouteUseCase(IAppStateStore appState)
{
    public StartupRoute Execute(bool isActivated, bool allowTrialUsage)
    {
        if (!appState.IsFirstRunCompleted())
            return StartupRoute.FirstRunDiagnostics;
        return isActivated || allowTrialUsage ? StartupRoute.Dashboard : StartupRoute.Activation;
    }
}
