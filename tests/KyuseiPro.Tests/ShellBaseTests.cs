/*
 * FortuneShellViewModelBase over the real FortuneKit services in a temp folder (no licence token, no
 * local model): licence state and activation, start-work route, the assistant chat and SNS post
 * with their AI gate, settings kept across a restart, and backup/restore through the commands.
 * TestShell only makes the abstract base constructible.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Security;

namespace KyuseiPro.Tests;

/// <summary>
/// The test class also acts as the folder picker and the confirmation dialog that TestShell passes
/// to the base. Each test sets _pickedFolder and _confirm before running a command to choose those
/// answers. xUnit builds a new instance, and so a new temp folder, for every test.
/// </summary>
public sealed class ShellBaseTests : IDisposable, ISaveLocationPicker, IConfirmationDialog
{
    // App.xaml.cs ConfigureServices の埋め込み公開鍵。
    private const string ShippedPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZS0ESarpzaUQv5PHQO+XGeTJR86P\ndgizjQ8HmKbYgJj5+hAdC2DeuS/mcLdtBrEfcJLiwjlSGI7SILLzw2oF0A==\n-----END PUBLIC KEY-----\n";
    /// <summary>
    /// Given to LocalAiChatService as its fallback reply. The model file is never created, so the
    /// chat test expects exactly this text as the assistant's answer once AI is enabled.
    /// </summary>
    private const string Fallback = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";
    /// <summary>
    /// Used both as the profile store's default and as the DefaultProfile override. The settings
    /// test compares against it to show that a blank brand name leaves the profile unchanged.
    /// </summary>
    private static readonly PractitionerProfile Default = new("既定ブランド", "", "", "免責事項", "#0E6E5C");

    /// <summary>
    /// The token, state JSON, profile, database, documents and backups all live under this folder,
    /// so one recursive delete in Dispose removes everything.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("kyp-shell-").FullName;
    private readonly LicenseManager _license;
    private readonly LlamaServerHost _host;
    private readonly EncryptedBackupService _backup;
    /// <summary>
    /// This field is not readonly because the settings test replaces it to simulate a restart.
    /// TestShell reads t._state when it is built, so the swap must happen before the reopened shell
    /// is constructed.
    /// </summary>
    private IAppStateStore _state;
    /// <summary>
    /// A null value stands for the user cancelling the picker.
    /// </summary>
    private string? _pickedFolder;
    private bool _confirm;

    public ShellBaseTests()
    {
        // No token file exists at this path, so every shell starts unactivated.
        _license = new LicenseManager(new LicenseService(), ShippedPem, Path.Combine(_dir, "license.token"), null);
        // The model and server paths point at files that are never created.
        _host = new LlamaServerHost(new LocalAiOptions { ModelPath = Path.Combine(_dir, "none.gguf"), ServerProgramPath = Path.Combine(_dir, "llama-server") });
        // The backup service reads and writes the database at DbPath using a fixed test-only
        // format.
        _backup = new EncryptedBackupService(DbPath, new BackupFormat("TEST-BACKUP-1", ".bak", "test-passphrase", 1000));
        _state = NewState();
    }

    /// <summary>
    /// Stops the host before deleting the folder that its paths point into.
    /// </summary>
    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Nothing creates the data subfolder until the settings test does so before writing the
    /// database.
    /// </summary>
    private string DbPath => Path.Combine(_dir, "data", "kyusei.db");

    /// <summary>
    /// Each call builds a new store over the same file, so a later instance reads whatever an
    /// earlier one saved.
    /// </summary>
    private JsonAppStateStore NewState() => new(Path.Combine(_dir, "app-state.json"));

    public string? PickFolder(string title, string initialFolder) => _pickedFolder;

    public bool Confirm(string title, string message) => _confirm;

    [Fact]
    public void Licence_StartsUnactivated_RefusedTokenChangesNothing_StartWorkFollowsRoute()
    {
        var shell = new TestShell(this, allowTrial: true);
        // With trial allowed and no licence, the shell is in trial mode but not locked, and
        // navigation stays enabled.
        Assert.Equal((true, false, false, true), (shell.IsTrial, shell.IsActivated, shell.IsLocked, shell.IsNavigationEnabled));
        Assert.Equal("体験版（未認証）", shell.LicenseState);

        shell.CreateActivationRequestCommand.Execute(null);
        // The request code must be four groups of four uppercase letters or digits joined by
        // hyphens, for example "AB12-CD34-EF56-GH78".
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", shell.ActivationRequestCode);
        shell.LicenseTokenText = "not-a-token.AAAA";
        shell.ActivateLicenseCommand.Execute(null);
        Assert.StartsWith("認証に失敗しました: ", shell.ActivationStatus);
        // A rejected token leaves trial state as it was, triggers no navigation, and writes no
        // token file.
        Assert.Equal((true, false, ""), (shell.IsTrial, shell.IsActivated, shell.Screen));
        Assert.False(File.Exists(Path.Combine(_dir, "license.token")));

        // First start runs the diagnostics once; the next start goes on by licence state.
        shell.StartWorkCommand.Execute(null);
        Assert.Equal("diagnostics", shell.Screen);
        Assert.NotEmpty(shell.DiagnosticsLines);
        Assert.NotEqual("", shell.RecommendedAiMode);
        // The second start skips diagnostics, and an unlocked trial goes straight to the
        // dashboard.
        shell.StartWorkCommand.Execute(null);
        Assert.Equal("dashboard", shell.Screen);

        var locked = new TestShell(this, allowTrial: false);
        // When trial use is not allowed and no licence exists, the shell is locked and navigation
        // is disabled, so starting work routes to activation.
        Assert.Equal((false, true, false), (locked.IsTrial, locked.IsLocked, locked.IsNavigationEnabled));
        locked.StartWorkCommand.Execute(null);
        Assert.Equal("activation", locked.Screen);
    }

    [Fact]
    public async Task ChatAndSocialPost_AreGated_AndFallBackWithoutModel()
    {
        // The topic names a client whose name appears in SocialPostForbiddenTerms; the post test
        // checks that neither part of that name reaches the draft.
        var shell = new TestShell(this, allowTrial: true) { Topic = "対象: サンプル 花子 様／占術: 九星気学／本命星: 一白水星（1）" };
        // A new shell seeds exactly one welcome message.
        var welcome = Assert.Single(shell.ChatMessages);
        Assert.Equal((true, false, shell.AssistantIntroText), (welcome.IsWelcome, welcome.IsUser, welcome.Text));

        shell.ChatInput = "五黄殺って何ですか？";
        await shell.SendChatCommand.ExecuteAsync(null);
        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        // While AI is off, both commands are refused and their status mentions the product
        // edition. No message is added, the typed question is kept, and the draft stays empty.
        Assert.Single(shell.ChatMessages);
        Assert.Equal("五黄殺って何ですか？", shell.ChatInput);
        Assert.Contains("製品版", shell.StatusMessage);
        Assert.Equal("", shell.SocialPostDraftText);
        Assert.Contains("製品版", shell.SocialPostStatus);

        shell.AiEnabled = true;
        await shell.SendChatCommand.ExecuteAsync(null);
        // With AI on, the user's question and then the fallback reply are appended after the
        // welcome message, and the input is cleared.
        Assert.Equal(new[] { (false, "五黄殺って何ですか？"), (false, Fallback) },
            shell.ChatMessages.Skip(1).Select(m => (m.IsWelcome, m.Text)));
        Assert.Equal(new[] { true, false }, shell.ChatMessages.Skip(1).Select(m => m.IsUser));
        Assert.Equal("", shell.ChatInput);

        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        Assert.Contains("一白水星", shell.SocialPostDraftText);
        Assert.DoesNotContain("花子", shell.SocialPostDraftText);
        Assert.DoesNotContain("サンプル", shell.SocialPostDraftText);
        // The status names the template path, and the draft keeps the star name but not the client
        // name.
        Assert.Contains("定型文", shell.SocialPostStatus);
    }

    [Fact]
    public async Task Settings_SurviveRestart_AndBackupRestoresAfterConfirmation()
    {
        var shell = new TestShell(this, allowTrial: true);
        Assert.Equal("既定ブランド", shell.BrandName);
        shell.BrandName = "  ";
        // Setting a blank brand name does not change the current profile.
        Assert.Equal(Default, shell.Profile);
        (shell.BrandName, shell.PractitionerName, shell.PractitionerContact) = ("星読み工房", "山田 花子", "info@example.jp");
        shell.SaveSettingsCommand.Execute(null);
        shell.AskPdfLocationEachTime = false;
        _pickedFolder = Path.Combine(_dir, "pdf");
        shell.ChangePdfFolderCommand.Execute(null);
        _pickedFolder = null;
        // The first pick sets the folder; the second pick returns null, as a cancel would, and
        // keeps the previous folder.
        shell.ChangePdfFolderCommand.Execute(null);
        Assert.Equal(Path.Combine(_dir, "pdf"), shell.PdfSaveFolderDisplay);

        _state = NewState();
        // A new state store and a new shell over the same files show that the brand, name, contact
        // and PDF choices persisted.
        var reopened = new TestShell(this, allowTrial: true);
        Assert.Equal(("星読み工房", "山田 花子", "info@example.jp"), (reopened.BrandName, reopened.PractitionerName, reopened.PractitionerContact));
        Assert.Equal(new PractitionerProfile("星読み工房", "山田 花子", "info@example.jp", "免責事項", "#0E6E5C"), reopened.Profile);
        Assert.Equal((false, Path.Combine(_dir, "pdf")), (reopened.AskPdfLocationEachTime, reopened.PdfSaveFolder));

        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        File.WriteAllText(DbPath, "v1");
        await shell.CreateBackupCommand.ExecuteAsync(null);
        // Because DocumentsFolderName is absolute, the backup lands under the temp folder's
        // docs\Backups.
        Assert.Equal(Path.Combine(_dir, "docs", "Backups"), Path.GetDirectoryName(shell.BackupFilePath));
        File.WriteAllText(DbPath, "v2");
        await shell.RestoreBackupCommand.ExecuteAsync(null);
        // When the confirmation is refused, the restore does nothing and "v2" remains.
        Assert.Equal("v2", File.ReadAllText(DbPath));
        _confirm = true;
        await shell.RestoreBackupCommand.ExecuteAsync(null);
        // Once confirmed, the restore brings back the "v1" contents captured by the backup.
        Assert.Equal("v1", File.ReadAllText(DbPath));
    }

    private sealed class TempProbe(string dir) : IEnvironmentProbe
    {
        /// <summary>
        /// Returns a fixed machine snapshot that points at the temp folder, so diagnostics do not
        /// depend on the host. For example, 16L &lt;&lt; 30 is 16 × 1,073,741,824 bytes, or 16 GiB.
        /// </summary>
        public EnvironmentSnapshot Capture() => new("os", "X64", "rt", 8, 16L << 30, dir, true, 50L << 30, "ja-JP", true);
    }

    /// <summary>
    /// Wires the base class to real services that all share this test's temp folder and state
    /// store. The test instance is passed twice, once as the save-location picker and once as the
    /// confirmation dialog.
    /// </summary>
    private sealed class TestShell(ShellBaseTests t, bool allowTrial) : FortuneShellViewModelBase(
        new GetLicenseStatusUseCase(t._license), new ActivateLicenseUseCase(t._license), new CreateManualActivationRequestUseCase(t._license),
        new GetStartupRouteUseCase(t._state), new RunFirstDiagnosticsUseCase(new DiagnosticsService(new TempProbe(t._dir)), t._state),
        new AskAiAssistantUseCase(new LocalAiChatService(t._host, Fallback)),
        new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(t._host, new OfflineSocialPostComposer())),
        new JsonPractitionerProfileStore(Path.Combine(t._dir, "profile.json"), Default), t._state, t, t,
        new CreateBackupUseCase(t._backup), new RestoreBackupUseCase(t._backup))
    {
        /// <summary>
        /// Records the most recent navigation target; an empty string means no navigation has
        /// happened yet.
        /// </summary>
        public string Screen { get; private set; } = "";
        public bool AiEnabled { get; set; }
        public string? Topic { get; init; }
        public PractitionerProfile Profile => CurrentProfile();
        public override string ProductName => "テスト鑑定ソフト";
        // An absolute name puts Documents\<name> inside the temp folder.
        protected override string DocumentsFolderName => Path.Combine(t._dir, "docs");
        protected override PractitionerProfile DefaultProfile => Default;
        protected override bool AllowTrialUsage => allowTrial;
        protected override bool IsAiEnabledForUser => AiEnabled;
        protected override void NavigateToActivation() => Screen = "activation";
        protected override void NavigateToDashboard() => Screen = "dashboard";
        protected override void NavigateToDiagnostics() => Screen = "diagnostics";
        protected override string? BuildSocialPostTopicSummary() => Topic;
        /// <summary>
        /// Lists the client name as one forbidden term for social post drafts.
        /// </summary>
        protected override IReadOnlyList<string>? SocialPostForbiddenTerms => ["サンプル 花子"];
    }
}
