/*
 * The local-AI chain: offline fallbacks without a model, the polisher, chat and social post
 * through LlamaServerHost and the stand-in llama-server, and the model download from a listener
 * on 127.0.0.1.
 */
using System.Net;
using System.Net.Sockets;
using FortuneKit.Application.Operations;
using FortuneKit.LocalAi;

namespace KyuseiPro.Tests;

public class LocalAiTests
{
    /// <summary>
    /// The offline polisher appends this note after a blank line, as the expected text below shows.
    /// </summary>
    private const string Note = "本鑑定は九星気学上の傾向整理としてお読みください。";
    /// <summary>
    /// The chat service answers with exactly this text when no model can run.
    /// </summary>
    private const string Fallback = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";

    private static string TempDir()
    {
        // A GUID without hyphens keeps parallel runs apart; these folders are not deleted
        // afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "fk-localai-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The built stand-in is copied next to the tests; it runs through the dotnet host.
    private static LocalAiOptions StandInOptions(string modelPath, string dll = "llama-server.dll") => new()
    {
        ModelPath = modelPath,
        ServerProgramPath = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
        ServerArgumentsPrefix = "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\"",
        StartupTimeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// The summary is paired with the hashtags for the post's end and the names that must not
    /// appear in it.
    /// </summary>
    private static SocialPostRequest Social(string summary) =>
        new(summary, new[] { "九星気学", "星読み記" }, new[] { "サンプル 花子" });

    [Fact]
    public async Task WithoutModel_PolishChatAndSocialPostFallBackOffline()
    {
        var dir = TempDir();
        // Neither the model file nor the server program exists, so the host is unavailable and
        // reports no model path.
        using var host = new LlamaServerHost(new LocalAiOptions { ModelPath = Path.Combine(dir, "none.gguf"), ServerProgramPath = Path.Combine(dir, "llama-server") });
        Assert.False(host.IsAvailable());
        Assert.Null(host.ModelPath);

        var polish = new PolishReadingTextUseCase(new LlamaServerTextPolisher(host, "整えて", new OfflineTextPolisher(Note)));
        // Traced to the expected text: CRLF becomes LF, "。。" shrinks to "。", trailing spaces go,
        // the repeated line "一白水星です。" is dropped, three blank lines collapse to one, and the note
        // follows after a blank line.
        var result = await polish.ExecuteAsync("【本命星】\r\n一白水星です。。  \r\n一白水星です。\r\n\r\n\r\n柔らかな人です。");
        Assert.False(result.UsedLocalModel);
        Assert.Equal(OfflineTextPolisher.ModeText, result.Mode);
        Assert.Equal("【本命星】\n一白水星です。\n\n柔らかな人です。\n\n" + Note, result.Text);
        // The notes name the missing model file so the user can see why the offline path ran.
        Assert.Contains(result.Notes, n => n.Contains("none.gguf"));

        var chat = await new AskAiAssistantUseCase(new LocalAiChatService(host, Fallback)).ExecuteAsync("五黄殺って何ですか？", "system");
        // Record equality checks both the fallback text and that no local model was used.
        Assert.Equal(new LocalAiChatReply(Fallback, false), chat);

        var social = new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer()));
        var post = await social.ExecuteAsync(Social("対象: サンプル 花子 様／占術: 九星気学／本命星: 花子さんは一白水星（1）／傾斜: 乾宮傾斜"));
        Assert.False(post.UsedLocalModel);
        Assert.DoesNotContain("花子", post.Text);
        Assert.DoesNotContain("サンプル", post.Text);
        // With the listed name removed, "花子さんは一白水星（1）" keeps only "さんは一白水星（1）" in the bulleted 本命星
        // line.
        Assert.Contains("・本命星：さんは一白水星（1）", post.Text);
        Assert.EndsWith("#九星気学 #星読み記", post.Text);
        Assert.Contains("氏名を取り除きました", post.Status);

        // A summary of only whitespace produces an empty post.
        var none = await social.ExecuteAsync(Social(" "));
        Assert.Equal("", none.Text);
    }

    [Fact]
    public async Task WithStandInServer_PolishChatAndSocialPostUseTheLocalModel()
    {
        var dir = TempDir();
        var model = Path.Combine(dir, "model.gguf");
        // The file's three bytes do not matter; in this test, having a file at the path is enough
        // for the host to report itself available.
        File.WriteAllBytes(model, new byte[] { 1, 2, 3 });
        using var host = new LlamaServerHost(StandInOptions(model));
        Assert.True(host.IsAvailable());

        var text = "【本命星の性質】\n本命星は一白水星（1）です。";
        var polished = await new LlamaServerTextPolisher(host, "整えて", new OfflineTextPolisher(Note)).PolishAsync(text);
        // The notes are joined into the assertion message so a failure shows why the model was not
        // used.
        Assert.True(polished.UsedLocalModel, string.Join(" ", polished.Notes));
        // The first polish started the server process, which stays running until Stop.
        Assert.True(host.IsRunning);

        // A question with surrounding spaces is still answered by the model.
        var chat = await new AskAiAssistantUseCase(new LocalAiChatService(host, Fallback)).ExecuteAsync(" 五黄殺って何ですか？ ", "system");
        Assert.True(chat.UsedLocalModel);

        // The stand-in echoes the summary, so the name written into it must be removed from the reply.
        var post = await new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer()))
            .ExecuteAsync(Social("本命星: サンプル花子の一白水星"));
        Assert.True(post.UsedLocalModel);
        Assert.DoesNotContain("花子", post.Text);

        host.Stop();
        Assert.False(host.IsRunning);

        // A server program that exits at once: the polisher falls back and notes the exit.
        using var broken = new LlamaServerHost(StandInOptions(model, "missing-server.dll"));
        // The dotnet host cannot find this assembly and exits, so the polisher falls back and its
        // notes report that the server ended.
        var fallback = await new LlamaServerTextPolisher(broken, "整えて", new OfflineTextPolisher(Note)).PolishAsync(text);
        Assert.False(fallback.UsedLocalModel);
        Assert.Contains(fallback.Notes, n => n.Contains("終了しました"));
    }

    [Fact]
    public async Task Downloader_FetchesFromLocalListener_AndFailsOn404()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // 200,000 bytes cycling from 0 to 255, large enough to span many read buffers.
        var payload = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background loop answers "/model.gguf" with the payload and its length, answers every
        // other path with 404, and closes each response so the client sees the end.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                if (ctx.Request.Url!.AbsolutePath == "/model.gguf")
                {
                    ctx.Response.ContentLength64 = payload.Length;
                    await ctx.Response.OutputStream.WriteAsync(payload);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }

                ctx.Response.Close();
            }
        });

        var dir = TempDir();
        // The model path sits in a "models" folder that does not exist yet, so the download has to
        // create it.
        var ok = new LocalModelDownloader(new LocalAiOptions { ModelPath = Path.Combine(dir, "models", "m.gguf"), ModelDownloadUrl = $"http://127.0.0.1:{port}/model.gguf" });
        Assert.False(ok.IsModelPresent());
        Assert.True(await ok.DownloadAsync());
        Assert.True(ok.IsModelPresent());
        // The file must match the served bytes exactly, not merely exist.
        Assert.Equal(payload, File.ReadAllBytes(ok.TargetPath));

        var missing = new LocalModelDownloader(new LocalAiOptions { ModelPath = Path.Combine(dir, "other.gguf"), ModelDownloadUrl = $"http://127.0.0.1:{port}/absent.gguf" });
        Assert.False(await missing.DownloadAsync());
        Assert.False(missing.IsModelPresent());
        // After the 404, no file ending in ".part" is left anywhere under the folder.
        Assert.Empty(Directory.GetFiles(dir, "*.part", SearchOption.AllDirectories));
    }
}
