/*
 * Fetches the local model file from the configured download address to the model path. A model
 * already in place is kept. The body is written to <target>.part and moved over the target only
 * when complete, so an interrupted download never looks like a model. No address, or an answer
 * other than 2xx, gives false; network and disk errors are thrown to the caller.
 */
namespace FortuneKit.LocalAi;

public sealed class LocalModelDownloader
{
    private readonly LocalAiOptions _options;

    public LocalModelDownloader(LocalAiOptions options)
    {
        _options = options;
    }

    public string TargetPath => Path.GetFullPath(_options.ModelPath);

    public bool IsModelPresent() => File.Exists(TargetPath) && new FileInfo(TargetPath).Length > 0;

    /// <param name="progress">0〜1 の進捗（サイズ不明のときは報告しない）。</param>
    public async Task<bool> DownloadAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (IsModelPresent())
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_options.ModelDownloadUrl))
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(TargetPath)!);
        var part = TargetPath + ".part";
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await http.GetAsync(_options.ModelDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        long? total = response.Content.Headers.ContentLength;
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
            {
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total.Value);
                }

                if (total is not null && done != total)
                {
                    throw new IOException($"ダウンロードが途中で切れました ({done}/{total} bytes)。");
                }
            }

            File.Move(part, TargetPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }

        return IsModelPresent();
    }
}
