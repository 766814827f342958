/*
 * The shell as the desktop builds it, for the presentation tests: the non-WPF registrations of
 * App.ConfigureServices copied into one ServiceCollection, every store, the database and the licence
 * token in a temp folder, no local model. The WPF dialog services are replaced by this host (Confirm
 * and PickFolder answer what the test set). The PDF exporters and the report previewer are the real
 * ones of KyuseiPro.Pdf, registered as the App registers them.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using KyuseiPro.Application.Operations;
using KyuseiPro.Application.Readings;
using KyuseiPro.Application.RuleSets;
using KyuseiPro.Core.Services;
using KyuseiPro.Pdf;
using KyuseiPro.Presentation.ViewModels;
using KyuseiPro.Rulesets;
using Microsoft.Extensions.DependencyInjection;

namespace KyuseiPro.Tests;

/// <summary>
/// Builds the desktop shell's service container for the presentation tests. Every file-backed
/// store, the SQLite database and the licence token path are placed in one fresh temp folder, and
/// no local model exists there, so the AI services fall back to their offline texts. The host
/// registers itself as the confirmation dialog and the save-location picker. It counts calls to
/// Confirm, returns ConfirmAnswer, and hands back PickedFolder whenever a folder is picked. Shell
/// always returns the same singleton, while NewShell builds another shell over the same singletons
/// with chosen services replaced. Cleanup disposes the container and then deletes the folder.
/// </summary>
public sealed class PresentationTestHost : IConfirmationDialog, ISaveLocationPicker
{
    /// <summary>
    /// This PEM public key is handed to LicenseManager. Nothing in this host writes license.token,
    /// so a fresh shell starts in the trial edition.
    /// </summary>
    private const string ShippedPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZS0ESarpzaUQv5PHQO+XGeTJR86P\ndgizjQ8HmKbYgJj5+hAdC2DeuS/mcLdtBrEfcJLiwjlSGI7SILLzw2oF0A==\n-----END PUBLIC KEY-----\n";
    private readonly ServiceProvider _provider;

    public PresentationTestHost()
    {
        // CreateTempSubdirectory makes a uniquely named folder with this prefix, and every store
        // path is derived from it through Path.
        Dir = Directory.CreateTempSubdirectory("kyp-presentation-").FullName;
        var services = new ServiceCollection();
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe("KyuseiPro"));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<ILicenseManager>(sp => new LicenseManager(sp.GetRequiredService<ILicenseService>(), ShippedPem, Path("license.token"), null));
        services.AddSingleton<IUserRuleSetStore>(_ => new JsonUserRuleSetStore(Path("user-ruleset.json")));
        services.AddSingleton<IRuleSetCatalog>(sp => new DefaultRuleSetCatalog(sp.GetRequiredService<IUserRuleSetStore>()));
        services.AddSingleton<IKyuseiCalculationEngine, KyuseiCalculationEngine>();
        services.AddSingleton<IProfessionalReadingTextGenerator, KyuseiPro.Text.ProfessionalReadingTextGenerator>();
        services.AddSingleton<IReportLayoutStore>(_ => new JsonReportLayoutStore(Path("report-layout.json")));
        services.AddSingleton<ICockpitNoteStore>(_ => new JsonCockpitNoteStore(Path("cockpit-notes.json")));
        services.AddSingleton<IMailTemplateStore>(_ => new JsonMailTemplateStore(Path("mail-templates.json")));
        services.AddSingleton<IMailReadingPdfExporter, MailReadingPdfExporter>();
        services.AddSingleton<ILifeMapPdfExporter, LifeMapPdfExporter>();
        services.AddSingleton<IThemeDetailPdfExporter, ThemeDetailPdfExporter>();
        services.AddSingleton<IReadingReportExporter, KyuseiPdfReportExporter>();
        // The previewer resolves to the same singleton as the report exporter. The cast throws
        // InvalidCastException on first resolution if that exporter does not implement
        // IReadingReportPreviewer.
        services.AddSingleton<IReadingReportPreviewer>(sp => (IReadingReportPreviewer)sp.GetRequiredService<IReadingReportExporter>());
        // The host registers itself as an instance, so every consumer of the confirmation dialog
        // reaches Confirm below.
        services.AddSingleton<IConfirmationDialog>(this);
        services.AddTransient<DeleteCustomerUseCase>();
        // The model and server paths name files that nothing in the host creates. The polisher,
        // chat and post generator below are all built on this server host.
        services.AddSingleton(_ => new LlamaServerHost(new LocalAiOptions { ModelPath = Path("none.gguf"), ServerProgramPath = Path("llama-server") }));
        // This closing sentence is the offline fallback that G11 then finds in the editor text.
        services.AddSingleton<ILocalTextPolisher>(sp => new LlamaServerTextPolisher(sp.GetRequiredService<LlamaServerHost>(), "整えてください。", new OfflineTextPolisher("本鑑定は九星気学上の傾向整理としてお読みください。")));
        services.AddSingleton<ILocalAiChat>(sp => new LocalAiChatService(sp.GetRequiredService<LlamaServerHost>(), "AIは利用できません。"));
        services.AddTransient<AskAiAssistantUseCase>();
        services.AddSingleton<OfflineSocialPostComposer>();
        services.AddSingleton<ISocialPostGenerator>(sp => new LlamaServerSocialPostGenerator(sp.GetRequiredService<LlamaServerHost>(), sp.GetRequiredService<OfflineSocialPostComposer>()));
        services.AddTransient<GenerateSocialPostUseCase>();
        services.AddSingleton<IPractitionerProfileStore>(_ => new JsonPractitionerProfileStore(Path("profile.json"), KyuseiBranding.DefaultProfile));
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(Path("app-state.json")));
        services.AddSingleton<ISaveLocationPicker>(this);
        // The database sits in the data subfolder of the temp folder, and the backup service reads
        // its path from these options.
        services.AddSingleton(new SqliteDataOptions(Path("data/kyusei.db")));
        services.AddSingleton<IApplicationBackupService>(sp => new EncryptedBackupService(
            sp.GetRequiredService<SqliteDataOptions>().DatabasePath, new BackupFormat("TEST-BACKUP-1", ".bak", "test-passphrase", 1000)));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        // Each use case is registered as transient under its concrete type, so the shell receives
        // new instances of them.
        foreach (var useCase in new[]
        {
            typeof(RunFirstDiagnosticsUseCase), typeof(CreateManualActivationRequestUseCase), typeof(GetLicenseStatusUseCase),
            typeof(ActivateLicenseUseCase), typeof(GetRuleSetsUseCase), typeof(GetStartupRouteUseCase), typeof(InitializeCustomerStoreUseCase),
            typeof(SearchCustomersUseCase), typeof(CreateCustomerUseCase), typeof(UpdateCustomerUseCase), typeof(CreateReadingSessionUseCase),
            typeof(ListReadingSessionsUseCase), typeof(ExecuteReadingUseCase), typeof(ExportPdfReportUseCase), typeof(CreateBackupUseCase),
            typeof(RestoreBackupUseCase), typeof(PolishReadingTextUseCase), typeof(InitializePracticeStoreUseCase), typeof(CreateAppointmentUseCase),
            typeof(ListAppointmentsUseCase), typeof(GetRevenueSummaryUseCase), typeof(GetMonthlyRevenueUseCase),
        })
        {
            services.AddTransient(useCase);
        }
        // The shell is a singleton, so every read of Shell returns one and the same object.
        services.AddSingleton<ShellViewModel>();
        _provider = services.BuildServiceProvider();
    }

    public string Dir { get; }
    /// <summary>
    /// Confirmations are accepted unless a test sets this to false.
    /// </summary>
    public bool ConfirmAnswer { get; set; } = true;
    public int Confirmations { get; private set; }
    public string? PickedFolder { get; set; }

    /// <summary>
    /// This method hides System.IO.Path inside the class, which is why the call is fully qualified.
    /// </summary>
    public string Path(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>
    /// A shell built by NewShell is not this object.
    /// </summary>
    public ShellViewModel Shell => _provider.GetRequiredService<ShellViewModel>();

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>A second shell over the same stores, as the next start of the program builds it; the given services replace the registered ones.</summary>
    public ShellViewModel NewShell(params object[] replacing) => ActivatorUtilities.CreateInstance<ShellViewModel>(_provider, replacing);

    /// <summary>Disposes the container and deletes the temp folder.</summary>
    public void Cleanup()
    {
        // Disposing the container disposes the disposable singletons it built, and this happens
        // before the folder holding their files is deleted.
        _provider.Dispose();
        Directory.Delete(Dir, true);
    }

    public bool Confirm(string title, string message)
    {
        // Every call is counted, whatever answer is returned.
        Confirmations++;
        return ConfirmAnswer;
    }

    /// <summary>
    /// The title and initial folder are ignored. A null PickedFolder acts as a cancelled pick,
    /// which G23 expects to see reported as no save location chosen.
    /// </summary>
    public string? PickFolder(string title, string initialFolder) => PickedFolder;
}
