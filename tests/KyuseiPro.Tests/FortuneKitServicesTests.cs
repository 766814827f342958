/*
 * FortuneKit services as App.ConfigureServices joins them (same registrations, a database file in
 * a temp folder): customers seeded like App.RunSeedCustomers, searched and deleted; reading history;
 * appointments and revenue; encrypted backup and restore; startup route and diagnostics.
 */
using System.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Domain;
using FortuneKit.Security;
using Microsoft.Extensions.DependencyInjection;

namespace KyuseiPro.Tests;

/// <summary>
/// xUnit creates one instance per test, so each test gets its own temporary folder, app name and
/// service provider, and Dispose removes them. The registrations match App.ConfigureServices, with
/// the paths pointing into the temporary folder.
/// </summary>
public sealed class FortuneKitServicesTests : IDisposable
{
    /// <summary>
    /// The folder holds the app state file, the database and the backups.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fk-services-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The probe builds its data folder under LocalApplicationData from this name, so a unique name
    /// keeps runs apart. Dispose deletes that folder too.
    /// </summary>
    private readonly string _appName = "KyuseiPro.Tests-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The clock is fixed at local noon on 2026-03-15. Revenue months and the split into this month
    /// are worked out relative to it.
    /// </summary>
    private readonly FixedClock _clock = new(new DateTimeOffset(new DateTime(2026, 3, 15, 12, 0, 0, DateTimeKind.Local)));
    private readonly ServiceProvider _provider;

    public FortuneKitServicesTests()
    {
        var services = new ServiceCollection();
        services.AddSingleton<TimeProvider>(_clock);
        services.AddSingleton<IAppStateStore>(_ => new JsonAppStateStore(Path.Combine(_folder, "app-state.json")));
        services.AddSingleton<IEnvironmentProbe>(_ => new SystemEnvironmentProbe(_appName));
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton(new SqliteDataOptions(Path.Combine(_folder, "data", "kyusei.db")));
        // The backup service takes the database path from the registered options, so backup and
        // restore act on the same file the repositories open.
        services.AddSingleton<IApplicationBackupService>(p => new EncryptedBackupService(
            p.GetRequiredService<SqliteDataOptions>().DatabasePath, new BackupFormat("KYUSEIPRO-BACKUP-1", ".kpbak", "test-passphrase", 1000)));
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<ICustomerRepository, SqliteCustomerRepository>();
        services.AddSingleton<IPracticeRepository, SqlitePracticeRepository>();
        // Use cases are transient, so each Get creates a new instance over the shared singletons.
        foreach (var useCase in new[]
                 {
                     typeof(RunFirstDiagnosticsUseCase), typeof(GetStartupRouteUseCase), typeof(InitializeCustomerStoreUseCase),
                     typeof(SearchCustomersUseCase), typeof(CreateCustomerUseCase), typeof(UpdateCustomerUseCase),
                     typeof(DeleteCustomerUseCase), typeof(CreateReadingSessionUseCase), typeof(ListReadingSessionsUseCase),
                     typeof(CreateBackupUseCase), typeof(RestoreBackupUseCase), typeof(InitializePracticeStoreUseCase),
                     typeof(CreateAppointmentUseCase), typeof(ListAppointmentsUseCase), typeof(GetRevenueSummaryUseCase),
                     typeof(GetMonthlyRevenueUseCase)
                 })
            services.AddTransient(useCase);
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // Disposing the provider first also disposes its disposable singletons before the folders
        // are deleted.
        _provider.Dispose();
        foreach (var folder in new[] { _folder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _appName) })
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
    }

    private T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    /// <summary>
    /// The call blocks on the async use case. take and skip page through the results.
    /// </summary>
    private IReadOnlyList<CustomerSummaryDto> Search(string keyword, int take = 100, int skip = 0) =>
        Get<SearchCustomersUseCase>().ExecuteAsync(new CustomerSearchQuery(keyword, take, skip)).GetAwaiter().GetResult();

    // Same steps and requests as App.RunSeedCustomers.
    private void SeedCustomers(int count)
    {
        // The customer store is initialised before any customer is created.
        Get<InitializeCustomerStoreUseCase>().ExecuteAsync().GetAwaiter().GetResult();
        var create = Get<CreateCustomerUseCase>();
        var samples = new[]
        {
            ("検証家族 父", 1968, 3, 12, Gender.Male), ("検証家族 母", 1971, 9, 4, Gender.Female),
            ("検証家族 長男", 1996, 1, 20, Gender.Male), ("検証家族 長女", 1999, 11, 2, Gender.Female),
            ("検証家族 祖父", 1943, 5, 30, Gender.Male), ("検証家族 祖母", 1946, 8, 18, Gender.Female),
        };
        // count is clamped to 1..6, so SeedCustomers(2) adds only the first two samples.
        foreach (var s in samples.Take(Math.Clamp(count, 1, samples.Length)))
            create.ExecuteAsync(new CreateCustomerRequest(s.Item1, "", new DateOnly(s.Item2, s.Item3, s.Item4), null, s.Item5, "",
                "検証用サンプル顧客（--seed-customers）")).GetAwaiter().GetResult();
    }

    [Fact]
    public async Task Customers_seeded_searched_with_history_and_deleted_only_when_confirmed()
    {
        SeedCustomers(6);

        var all = Search("");
        Assert.Equal(["検証家族 祖母", "検証家族 祖父", "検証家族 長女", "検証家族 長男", "検証家族 母", "検証家族 父"], all.Select(c => c.DisplayName));
        // In the search order the father's row comes last.
        var father = all[^1];
        Assert.Equal((new DateOnly(1968, 3, 12), (TimeOnly?)null, Gender.Male), (father.BirthDate, father.BirthTime, father.Gender));
        // The keyword matches part of a name: "長" finds both names that contain it.
        Assert.Equal(["検証家族 長女", "検証家族 長男"], Search("長").Select(c => c.DisplayName));
        // Taking 2 after skipping 2 returns the third and fourth rows of the full ordering.
        Assert.Equal(["検証家族 長女", "検証家族 長男"], Search("", 2, 2).Select(c => c.DisplayName));
        // No display name contains "サンプル", but every memo does, so search also covers the memo.
        Assert.Equal(6, Search("サンプル").Count);
        // "%" is matched literally, not as a wildcard that would return every row.
        Assert.Empty(Search("%"));

        var timed = await Get<CreateCustomerUseCase>().ExecuteAsync(new CreateCustomerRequest("時刻あり", "", new DateOnly(1985, 8, 1), new TimeOnly(10, 30), Gender.Female, "", ""));
        Assert.Equal(("時刻あり", (TimeOnly?)new TimeOnly(10, 30)), (Search("時刻")[0].DisplayName, Search("時刻")[0].BirthTime));
        // Update replaces every field: the kana, the date and the memo change, and the birth time
        // is cleared to null.
        var updated = await Get<UpdateCustomerUseCase>().ExecuteAsync(timed.CustomerId, new CreateCustomerRequest("時刻あり様", "じこく", new DateOnly(1985, 8, 2), null, Gender.Female, "", "更新"));
        Assert.Equal(("時刻あり様", new DateOnly(1985, 8, 2), "更新"), (updated.DisplayName, updated.BirthDate, updated.Memo));
        // The new kana "じこく" is searchable as well.
        Assert.Equal(updated.CustomerId, Search("じこく").Single().CustomerId);

        // Reading history, as ShellViewModel stores it after a reading and lists it on the customer screen.
        var createSession = Get<CreateReadingSessionUseCase>();
        await createSession.ExecuteAsync(new CreateReadingSessionRequest(father.CustomerId, "KYUSEI_STANDARD", "総合", OptionalNoteText: "", GenderDisplayName: "", IntakeDateText: "", IntakeTimeText: "", IntakeGenderInput: ""));
        await createSession.ExecuteAsync(new CreateReadingSessionRequest(father.CustomerId, "KYUSEI_STANDARD", "仕事運", OptionalNoteText: "転職相談", GenderDisplayName: "", IntakeDateText: "", IntakeTimeText: "", IntakeGenderInput: ""));
        var sessions = await Get<ListReadingSessionsUseCase>().ExecuteAsync(father.CustomerId, 50);
        // Sessions are listed newest first.
        Assert.Equal(["仕事運", "総合"], sessions.Select(s => s.Theme));
        Assert.Equal(("KYUSEI_STANDARD", "転職相談"), (sessions[0].RuleSetId, sessions[0].OptionalNoteText));
        Assert.Single(await Get<ListReadingSessionsUseCase>().ExecuteAsync(father.CustomerId, 1));
        // The customer summary carries the theme of the latest session.
        Assert.Equal("仕事運", Search("族 父").Single().LastReadingTheme);

        // Deleting returns true and also removes that customer's sessions.
        Assert.True(await Get<DeleteCustomerUseCase>().ExecuteAsync(father.CustomerId));
        Assert.Empty(Search("族 父"));
        Assert.Empty(await Get<ListReadingSessionsUseCase>().ExecuteAsync(father.CustomerId, 50));
        // Six remain: the five other samples plus the customer with a birth time.
        Assert.Equal(6, Search("").Count);
    }

    [Fact]
    public async Task Appointments_newest_first_with_revenue_summary_and_monthly_totals()
    {
        await Get<InitializePracticeStoreUseCase>().ExecuteAsync();
        var create = Get<CreateAppointmentUseCase>();
        foreach (var (name, at, fee) in new[]
                 {
                     ("一月の方", new DateTime(2026, 1, 10, 10, 0, 0), 5000), ("月末の方", new DateTime(2026, 2, 28, 23, 30, 0), 1000),
                     ("月初の方", new DateTime(2026, 3, 1, 0, 0, 0), 8000), ("来週の方", new DateTime(2026, 3, 20, 14, 0, 0), 10000),
                     ("来月の方", new DateTime(2026, 4, 5, 9, 0, 0), 3000),
                 })
            await create.ExecuteAsync(new CreateAppointmentRequest(name, at, fee, "総合", "予約", ""));

        var list = await Get<ListAppointmentsUseCase>().ExecuteAsync(50);
        // Appointments are listed newest first by ScheduledAt.
        Assert.Equal(["来月の方", "来週の方", "月初の方", "月末の方", "一月の方"], list.Select(a => a.CustomerName));
        Assert.Equal(new DateTime(2026, 3, 20, 14, 0, 0), list[1].ScheduledAt.LocalDateTime);
        Assert.Equal(2, (await Get<ListAppointmentsUseCase>().ExecuteAsync(2)).Count);

        // 18000 is 8000 + 10000 for the two March appointments. 27000 is the sum of all five fees.
        Assert.Equal(new RevenueSummaryDto(2, 18000, 5, 27000, 2), await Get<GetRevenueSummaryUseCase>().ExecuteAsync());
        // The four months end with the clock's month, oldest first, and an empty month shows
        // zeros. The 23:30 local appointment on the last day of February stays in February, and
        // the April appointment lies outside the window.
        Assert.Equal(
            [new MonthlyRevenueDto("2025/12", 0, 0), new MonthlyRevenueDto("2026/01", 1, 5000), new MonthlyRevenueDto("2026/02", 1, 1000), new MonthlyRevenueDto("2026/03", 2, 18000)],
            await Get<GetMonthlyRevenueUseCase>().ExecuteAsync(4));
    }

    [Fact]
    public async Task Backup_restores_the_old_rows_and_a_damaged_backup_is_refused()
    {
        SeedCustomers(2);
        var databasePath = Get<SqliteDataOptions>().DatabasePath;
        var before = File.ReadAllBytes(databasePath);
        var backup = await Get<CreateBackupUseCase>().ExecuteAsync(Path.Combine(_folder, "Backups"));
        Assert.EndsWith(".kpbak", backup);
        // The backup does not contain the SQLite header text, so it is not a plain copy of the
        // database.
        Assert.DoesNotContain("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(backup)));

        // This adds the father again, so there are three customers.
        SeedCustomers(1);
        Assert.Equal(3, Search("").Count);
        await Get<RestoreBackupUseCase>().ExecuteAsync(backup);
        // Restore brings back the database file byte for byte.
        Assert.Equal(before, File.ReadAllBytes(databasePath));
        Assert.Equal(["検証家族 母", "検証家族 父"], Search("").Select(c => c.DisplayName));

        var damaged = File.ReadAllBytes(backup);
        // Flipping one bit near the end damages the backup.
        damaged[^10] ^= 0x01;
        File.WriteAllBytes(backup, damaged);
        var foreign = Path.Combine(_folder, "foreign.kpbak");
        File.WriteAllText(foreign, "not a backup");
        // A new customer makes the current database differ from the backup, so any partial restore
        // would show.
        SeedCustomers(1);
        var current = File.ReadAllBytes(databasePath);
        await Assert.ThrowsAsync<InvalidDataException>(() => Get<RestoreBackupUseCase>().ExecuteAsync(backup));
        await Assert.ThrowsAsync<InvalidDataException>(() => Get<RestoreBackupUseCase>().ExecuteAsync(foreign));
        // Both refused restores leave the database file untouched.
        Assert.Equal(current, File.ReadAllBytes(databasePath));
    }

    [Fact]
    public void Startup_route_follows_first_run_diagnostics_on_this_machine()
    {
        var route = Get<GetStartupRouteUseCase>();
        // With no stored app state yet, the first-run diagnostics route comes first even when
        // activated and trial use is allowed.
        Assert.Equal(StartupRoute.FirstRunDiagnostics, route.Execute(isActivated: true, allowTrialUsage: true));

        var report = Get<RunFirstDiagnosticsUseCase>().Execute();
        Assert.False(report.HasErrors, string.Join("\n", report.Lines));
        Assert.Contains(report.Lines, l => l.StartsWith("[OK] データ保存先: ") && l.EndsWith(_appName));

        // The weak snapshot differs from the strong one only in memory (4L << 30 against 16L <<
        // 30), the path and the flag after it.
        var weak = new DiagnosticsService(new FixedProbe(new EnvironmentSnapshot("os", "X64", "rt", 8, 4L << 30, "/ro", false, 50L << 30, "ja-JP", true))).Run();
        Assert.Equal(DiagnosticsService.OfflineMode, weak.RecommendedAiMode);
        Assert.True(weak.HasErrors);
        var strong = new DiagnosticsService(new FixedProbe(new EnvironmentSnapshot("os", "X64", "rt", 8, 16L << 30, "/data", true, 50L << 30, "ja-JP", true))).Run();
        Assert.Equal((DiagnosticsService.LocalAiMode, false), (strong.RecommendedAiMode, strong.HasErrors));
    }

    /// <summary>
    /// Only GetUtcNow is overridden. Local times come from the fixed instant converted with the
    /// machine's time zone.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now.ToUniversalTime();
    }

    /// <summary>
    /// The probe returns the same snapshot on every Capture.
    /// </summary>
    private sealed class FixedProbe(EnvironmentSnapshot snapshot) : IEnvironmentProbe
    {
        public EnvironmentSnapshot Capture() => snapshot;
    }
}
