/*
 * Where the local AI lives: the model file, the address it is downloaded from, the llama.cpp
 * server program (with an optional argument prefix, e.g. a .dll run through `dotnet`) and the
 * port on 127.0.0.1 it listens on (0 picks a free port at start). FromSettings fills them from the
 * environment variables below, with defaults under the application's data and program folders:
 *   FORTUNEKIT_AI_MODEL        model file        (default <data>/models/local-model.gguf)
 *   FORTUNEKIT_AI_MODEL_URL    download address  (default none: the download reports failure)
 *   FORTUNEKIT_AI_SERVER       server program    (default <program>/llama/llama-server[.exe])
 *   FORTUNEKIT_AI_SERVER_ARGS  arguments put before the server's own
 *   FORTUNEKIT_AI_PORT         port              (default 0 = free port)
 */
namespace FortuneKit.LocalAi;

public sealed class LocalAiOptions
{
    public string ModelPath { get; init; } = "";
    public string? ModelDownloadUrl { get; init; }
    public string ServerProgramPath { get; init; } = "";
    public string? ServerArgumentsPrefix { get; init; }
    public int Port { get; init; }
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public static LocalAiOptions FromSettings(string dataFolder)
    {
        static string? Env(string name) =>
            Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

        var serverName = OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";
        return new LocalAiOptions
        {
            ModelPath = Env("FORTUNEKIT_AI_MODEL") ?? Path.Combine(dataFolder, "models", "local-model.gguf"),
            ModelDownloadUrl = Env("FORTUNEKIT_AI_MODEL_URL"),
            ServerProgramPath = Env("FORTUNEKIT_AI_SERVER") ?? Path.Combine(AppContext.BaseDirectory, "llama", serverName),
            ServerArgumentsPrefix = Env("FORTUNEKIT_AI_SERVER_ARGS"),
            Port = int.TryParse(Env("FORTUNEKIT_AI_PORT"), out var port) && port is > 0 and < 65536 ? port : 0,
        };
    }
}
