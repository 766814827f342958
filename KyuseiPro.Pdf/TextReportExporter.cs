/*
 * Saves a client's reading as a file. It checks the request, builds the content as RTF or plain
 * text according to the requested format, and writes it to a timestamped file in the output
 * directory, creating the directory if needed. It returns the path, the size on disk, the export
 * time and a notice.
 */
using System;
using System.IO;
using System.Text;
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;

namespace KyuseiPro.Pdf;

public sealed class TextReportExporter : ITextReportExporter
{
    private const bool IsPremiumBuild = true;

    public TextReportExportResult Export(TextReportExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);

        // Every format value other than Rtf produces plain text.
        var isRtf = request.Format == TextReportFormat.Rtf;
        var content = isRtf
            ? RtfReportBuilder.Build(request)
            : PlainTextReportBuilder.Build(request);

        var extension = isRtf ? "rtf" : "txt";
        // The file name is the customer name plus the local time to the second, so two exports for
        // the same customer in the same second share a name and the later write replaces the
        // earlier file.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定文.{extension}");

        var outputPath = Path.Combine(request.OutputDirectory, fileName);
        // RTF is written without a byte order mark and plain text with one.
        var encoding = isRtf ? new UTF8Encoding(false) : new UTF8Encoding(true);
        File.WriteAllText(outputPath, content, encoding);

        // The size is read back from disk, so for text it includes the three BOM bytes.
        var sizeBytes = new FileInfo(outputPath).Length;
        var notice = isRtf
            ? "Wordで開けるリッチテキスト（.rtf）を作成しました。"
            : "整形テキスト（.txt）を作成しました。";

        return new TextReportExportResult(outputPath, sizeBytes, DateTimeOffset.Now, notice);
    }
}
