/*
 * Turns booked appointments into an iCalendar (RFC 5545) text: one VEVENT per appointment whose
 * scheduled local date lies in [fromDate, fromDate + days), in time order, each one hour long.
 * Times are written in UTC, texts escaped and long lines folded at 75 octets, lines end in CRLF.
 */
using System.Globalization;
using System.Text;
using FortuneKit.Application.Practice;

namespace FortuneKit.Pdf;

/// <summary>The calendar text and the number of events in it.</summary>
public sealed record IcsCalendarBuild(string Content, int EventCount);

public static class IcsCalendarBuilder
{
    private static readonly TimeSpan SessionLength = TimeSpan.FromHours(1);

    public static IcsCalendarBuild Build(IReadOnlyList<AppointmentDto> appointments, DateOnly fromDate, int days)
    {
        var toDate = fromDate.AddDays(Math.Max(days, 0));
        var events = appointments
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.DateTime) is var d && d >= fromDate && d < toDate)
            .OrderBy(a => a.ScheduledAt)
            .ToList();

        var stamp = Utc(DateTimeOffset.UtcNow);
        var sb = new StringBuilder();
        Line(sb, "BEGIN:VCALENDAR");
        Line(sb, "VERSION:2.0");
        Line(sb, "PRODID:-//FortuneKit//Appointments//JA");
        Line(sb, "CALSCALE:GREGORIAN");
        Line(sb, "METHOD:PUBLISH");
        foreach (var a in events)
        {
            var summary = string.IsNullOrWhiteSpace(a.Theme) ? $"鑑定：{a.CustomerName} 様" : $"鑑定：{a.CustomerName} 様（{a.Theme}）";
            var description = $"料金：{a.Fee.ToString("N0", CultureInfo.InvariantCulture)}円\n状態：{a.Status}";
            if (!string.IsNullOrWhiteSpace(a.Memo))
            {
                description += $"\nメモ：{a.Memo}";
            }

            Line(sb, "BEGIN:VEVENT");
            Line(sb, $"UID:{Escape(a.AppointmentId)}@fortunekit");
            Line(sb, $"DTSTAMP:{stamp}");
            Line(sb, $"DTSTART:{Utc(a.ScheduledAt)}");
            Line(sb, $"DTEND:{Utc(a.ScheduledAt + SessionLength)}");
            Line(sb, $"SUMMARY:{Escape(summary)}");
            Line(sb, $"DESCRIPTION:{Escape(description)}");
            Line(sb, "END:VEVENT");
        }

        Line(sb, "END:VCALENDAR");
        return new IcsCalendarBuild(sb.ToString(), events.Count);
    }

    private static string Utc(DateTimeOffset time) => time.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    private static string Escape(string text) => (text ?? "")
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\n", "\\n");

    /// <summary>Writes one content line, folded so no physical line exceeds 75 UTF-8 octets.</summary>
    private static void Line(StringBuilder sb, string line)
    {
        var octets = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var size = rune.Utf8SequenceLength;
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }

            sb.Append(rune.ToString());
            octets += size;
        }

        sb.Append("\r\n");
    }
}
