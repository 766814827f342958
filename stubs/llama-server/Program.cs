/*
 * STAND-IN for llama.cpp's `llama-server` program, for runs and tests without it. It takes the
 * command line FortuneKit.LocalAi.LlamaServerHost gives the real server (-m <file> --host <address>
 * --port <n>; other flags are ignored), refuses to start when the model file is missing, and
 * answers the two endpoints LlamaServerHost calls:
 *   POST /v1/chat/completions  → {"choices":[{"message":{"content":…}}]}, the content being the
 *                                last user message it was sent, unchanged (no model is run);
 *   any other request, GET /health among them → 200 {}.
 * It serves until the process is killed.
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
        case "-m": model = args[++i]; break;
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
    JsonNode body = new JsonObject();
    if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/v1/chat/completions")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var input = JsonNode.Parse(await reader.ReadToEndAsync());
        var text = input?["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
        body = new JsonObject
        {
            ["choices"] = new JsonArray { new JsonObject { ["message"] = new JsonObject { ["content"] = text } } },
        };
    }

    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
