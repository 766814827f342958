/*
 * Writes booking appointments for a date range to an iCalendar file. It checks the output
 * directory, has the calendar builder turn the appointments into content, writes that content as
 * UTF-8 without a BOM, and returns the path, the size, the event count and a notice.
 */
using System;
using System.IO;
using System.Text;
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;

namespace KyuseiPro.Pdf;

public sealed class IcsExporter : IIcsExporter
{
    private const bool IsPremiumBuild = true;

    public IcsExportResult Export(IcsExportRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        Directory.CreateDirectory(request.OutputDirectory);

        var build = IcsCalendarBuilder.Build(request.Appointments, request.FromDate, request.Days);

        // The start date, the day count and the export time in the name keep exports of different
        // ranges and times from overwriting each other.
        var fileName = PdfReportComponents.MakeSafeFileName(
            $"予約カレンダー_{request.FromDate:yyyyMMdd}_{request.Days}日間_{DateTime.Now:yyyyMMdd_HHmmss}.ics");

        var outputPath = Path.Combine(request.OutputDirectory, fileName);
        File.WriteAllText(outputPath, build.Content, new UTF8Encoding(false));

        var sizeBytes = new FileInfo(outputPath).Length;
        // The count comes from the builder's result, not from the request's appointment list.
        var notice = $"予約 {build.EventCount} 件をカレンダー形式（.ics）で書き出しました。";

        return new IcsExportResult(outputPath, sizeBytes, build.EventCount, DateTimeOffset.Now, notice);
    }
}
