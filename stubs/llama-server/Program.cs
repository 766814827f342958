/*
 * STAND-IN for llama.cpp's `llama-server`, which this machine does not have. It takes the same
 * command line as the real server (-m/--model <file> --host <address> --port <n>; other flags are
 * ignored), refuses to start when the model file is missing, and answers only the two endpoints
 * FortuneKit.LocalAi.LlamaServerHost calls:
 *   GET  /health               → 200 {"status":"ok"}
 *   POST /v1/chat/completions  → an OpenAI-style completion whose message is the last user
 *                                message it was sent, unchanged (no model is run).
 * Anything else gets llama.cpp's 404 body. It serves until the process is killed.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string? model = null;
string host = "127.0.0.1";
int port = 8080;
for (int i = 0; i < args.Length - 1; i++)
{
    switch (args[i])
    {
        case "-m" or "--model": model = args[++i]; break;
        case "--host": host = args[++i]; break;
        case "--port": port = int.Parse(args[++i]); break;
    }
}

if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine($"error: failed to load model '{model}'");
    return 1;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{host}:{port}/");
listener.Start();
Console.WriteLine($"server is listening on http://{host}:{port}");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url?.AbsolutePath ?? "";
    int status = 200;
    JsonNode body;
    if (request.HttpMethod == "GET" && path == "/health")
    {
        body = new JsonObject { ["status"] = "ok" };
    }
    else if (request.HttpMethod == "POST" && path == "/v1/chat/completions")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var input = JsonNode.Parse(await reader.ReadToEndAsync());
        var text = input?["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
        body = new JsonObject
        {
            ["id"] = "chatcmpl-standin",
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = Path.GetFileName(model),
            ["choices"] = new JsonArray
            {
                new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                    ["finish_reason"] = "stop",
                },
            },
        };
    }
    else
    {
        status = 404;
        body = new JsonObject { ["error"] = new JsonObject { ["code"] = 404, ["message"] = "File Not Found", ["type"] = "not_found_error" } };
    }

    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
