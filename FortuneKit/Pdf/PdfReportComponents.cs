/*
 * The page building blocks every report shares, so all of them have the same look. A page is
 * started with ConfigurePage (A4, margins, the theme's page colour, the report font as default
 * text, and the trial ribbon on trial output) and finished with AddFooter (a rule, the brand and
 * practitioner, the contact). AddHeading draws a page title with an optional subtitle and a gold
 * rule; AddKeyValueRow adds a label cell and a value cell to a two-column table. The page helpers
 * add whole pages: a table of the summary rows of some groups, the 【…】 sections of the reading
 * text, the closing page with the summary section, signature and disclaimer, and the classic
 * cover. The text helpers split a reading into its sections and make a file name safe.
 */
using System.Text;
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

public static class PdfReportComponents
{
    private const float PageMargin = 42;

    public static void ConfigurePage(PageDescriptor page, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        page.Size(PageSizes.A4);
        page.Margin(PageMargin);
        page.PageColor(ctx.Theme.PageBackground);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(10.5f).FontColor(p.Ink));

        if (ctx.IsTrial)
        {
            // A translucent band across the middle of the content area, over whatever is drawn there.
            page.Foreground().Column(column =>
            {
                column.Item().PaddingTop(330).Background("#30B23B3B").PaddingVertical(10).AlignCenter()
                    .Text(ctx.TrialRibbon).FontSize(30).Bold().FontColor("#90B23B3B");
            });
        }
    }

    public static void AddFooter(PageDescriptor page, PdfReportContext ctx)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        var signature = string.IsNullOrWhiteSpace(profile.PractitionerName)
            ? profile.Brand
            : $"{profile.Brand}\u3000{profile.PractitionerName}";

        page.Footer().Column(column =>
        {
            column.Item().LineHorizontal(0.6f).LineColor(p.Line);
            column.Item().PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text(ctx.TrialPrefix + signature).FontSize(8).FontColor(p.SubInk);
                if (!string.IsNullOrWhiteSpace(profile.Contact))
                {
                    row.AutoItem().Text(profile.Contact).FontSize(8).FontColor(p.SubInk);
                }
            });
        });
    }

    public static void AddHeading(ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        var p = ctx.Palette;
        column.Item().Text(ctx.TrialPrefix + title).FontSize(18).Bold().FontColor(p.Navy);
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            column.Item().PaddingTop(4).Text(subtitle).FontSize(10).FontColor(p.SubInk);
        }

        column.Item().PaddingTop(6).LineHorizontal(1.2f).LineColor(p.Gold);
        // Space below the rule, so content added right after the heading does not touch it.
        column.Item().PaddingTop(10);
    }

    /// <summary>One row of a two-column table the caller defined: the label cell, then the value cell.</summary>
    public static void AddKeyValueRow(TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        var p = ctx.Palette;
        table.Cell().Background(p.Washi).BorderBottom(0.7f).BorderColor(p.Line).Padding(6).Text(key).FontSize(9.5f).SemiBold().FontColor(p.Navy);
        table.Cell().BorderBottom(0.7f).BorderColor(p.Line).Padding(6).Text(value).FontSize(10).FontColor(p.Ink);
    }

    /// <summary>
    /// A page with a table (label, value, note) of the rows whose group is one of
    /// <paramref name="groups"/>, in their given order. A listed name also takes rows of the broader
    /// group it begins with ("基本三星" takes the rows of group "基本"). No rows, no page.
    /// </summary>
    public static void AddGroupTablePage(IDocumentContainer container, PdfReportContext ctx, string title, string subtitle, IReadOnlyList<ReadingLineDto> lines, IReadOnlyList<string> groups)
    {
        var rows = lines.Where(l => !string.IsNullOrEmpty(l.Group)
                && groups.Any(g => g.StartsWith(l.Group, StringComparison.Ordinal)))
            .ToList();
        if (rows.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(130);
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "項目", "内容", "補足" })
                        {
                            header.Cell().Background(p.Navy).Padding(5).Text(h).FontSize(9).SemiBold().FontColor(Colors.White);
                        }
                    });

                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        var background = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(row.Label).FontSize(9.5f).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(row.Value).FontSize(9.5f).FontColor(p.Ink);
                        table.Cell().Background(background).BorderBottom(0.7f).BorderColor(p.Line).Padding(5).Text(row.Note).FontSize(8.5f).FontColor(p.SubInk);
                    }
                });
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The 【…】 sections of the reading in document order, under one heading; the page flows over as
    /// many pages as the text needs. With keywords, only sections whose heading contains one of them
    /// are kept (null keeps all). No section, no page.
    /// </summary>
    public static void AddReadingNarrativePages(IDocumentContainer container, PdfReportContext ctx, string readingText, string title, string subtitle, IReadOnlyList<string>? headingKeywords)
    {
        var sections = SplitReadingTextOrdered(readingText)
            .Where(s => headingKeywords is null || headingKeywords.Any(k => s.Heading.Contains(k, StringComparison.Ordinal)))
            .ToList();
        if (sections.Count == 0)
        {
            return;
        }

        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                foreach (var (heading, body) in sections)
                {
                    if (heading.Length > 0)
                    {
                        column.Item().PaddingTop(12).Text(heading).FontSize(12.5f).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(3).LineHorizontal(0.6f).LineColor(p.Line);
                    }

                    foreach (var paragraph in Paragraphs(body))
                    {
                        column.Item().PaddingTop(5).Text(paragraph).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    }
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The last page: the section headed <paramref name="summaryHeading"/> (or beginning with it, as
    /// in 総論（仕事）) when the reading has one, then the practitioner's signature and disclaimer.
    /// </summary>
    public static void AddClosingPage(IDocumentContainer container, PdfReportContext ctx, string readingText, string summaryHeading)
    {
        var p = ctx.Palette;
        var profile = ctx.Profile;
        var summary = SplitReadingTextOrdered(readingText)
            .FirstOrDefault(s => s.Heading.StartsWith(summaryHeading, StringComparison.Ordinal));

        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, summary.Heading ?? summaryHeading);
                if (summary.Body is { Length: > 0 } body)
                {
                    column.Item().Background(p.Washi).Border(1).BorderColor(p.Line).Padding(14).Column(box =>
                    {
                        foreach (var paragraph in Paragraphs(body))
                        {
                            box.Item().PaddingTop(4).Text(paragraph).FontSize(10.5f).LineHeight(1.7f).FontColor(p.Ink);
                        }
                    });
                }

                column.Item().PaddingTop(30).AlignCenter().Width(160).LineHorizontal(0.8f).LineColor(p.Gold);
                column.Item().PaddingTop(12).AlignCenter().Text(profile.Brand).FontSize(13).SemiBold().FontColor(p.Navy);
                if (!string.IsNullOrWhiteSpace(profile.PractitionerName))
                {
                    column.Item().PaddingTop(4).AlignCenter().Text("鑑定士\u3000" + profile.PractitionerName).FontSize(11).FontColor(p.Ink);
                }

                if (!string.IsNullOrWhiteSpace(profile.Contact))
                {
                    column.Item().PaddingTop(4).AlignCenter().Text(profile.Contact).FontSize(9.5f).FontColor(p.SubInk);
                }

                if (!string.IsNullOrWhiteSpace(profile.Disclaimer))
                {
                    column.Item().PaddingTop(24).Text(profile.Disclaimer).FontSize(8.8f).LineHeight(1.5f).FontColor(p.SubInk);
                }
            });
            AddFooter(page, ctx);
        });
    }

    public static void AddClassicCoverPage(IDocumentContainer container, PdfReportContext ctx, string customerName, string theme, string ruleSetName, ClassicCoverSpec spec)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                column.Item().AlignCenter().Text(ctx.TrialPrefix + ctx.Profile.Brand).FontSize(10).FontColor(p.SubInk);
                column.Item().PaddingTop(50).AlignCenter().Text(spec.MainTitle).FontSize(26).Bold().FontColor(p.Navy);
                column.Item().PaddingTop(10).AlignCenter().Text(spec.SubTitle).FontSize(11).FontColor(p.SubInk);
                column.Item().PaddingTop(40).AlignCenter().Width(130).Border(2).BorderColor(p.Gold).Padding(20)
                    .AlignCenter().Text(spec.CenterMark).FontSize(64).Bold().FontColor(p.Enji);
                column.Item().PaddingTop(30).AlignCenter().Text(spec.TypeLabel).FontSize(16).SemiBold().FontColor(p.Enji);
                column.Item().PaddingTop(8).AlignCenter().Width(220).LineHorizontal(1).LineColor(p.Gold);
                column.Item().PaddingTop(36).AlignCenter().Width(360).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(100);
                        columns.RelativeColumn();
                    });
                    AddKeyValueRow(table, ctx, "お名前", customerName + " 様");
                    AddKeyValueRow(table, ctx, "鑑定テーマ", theme);
                    AddKeyValueRow(table, ctx, "使用流派", ruleSetName);
                    AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                if (!string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName))
                {
                    column.Item().PaddingTop(24).AlignCenter().Text("鑑定士\u3000" + ctx.Profile.PractitionerName).FontSize(11).FontColor(p.Navy);
                }

                column.Item().PaddingTop(40).AlignCenter().Text(spec.Disclaimer).FontSize(9).FontColor(p.SubInk);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// The (heading, body) pairs of the 【heading】 sections in document order, headings without the
    /// brackets and bodies trimmed. Text before the first heading comes first with an empty heading
    /// when it is not blank.
    /// </summary>
    public static IEnumerable<(string Heading, string Body)> SplitReadingTextOrdered(string readingText)
    {
        if (string.IsNullOrEmpty(readingText))
        {
            yield break;
        }

        string? heading = null;
        var body = new StringBuilder();
        foreach (var line in readingText.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '【' && trimmed[^1] == '】')
            {
                if (heading is not null || !string.IsNullOrWhiteSpace(body.ToString()))
                {
                    yield return (heading ?? "", body.ToString().Trim());
                }

                heading = trimmed[1..^1].Trim();
                body.Clear();
                continue;
            }

            body.Append(line).Append('\n');
        }

        if (heading is not null || !string.IsNullOrWhiteSpace(body.ToString()))
        {
            yield return (heading ?? "", body.ToString().Trim());
        }
    }

    /// <summary>Replaces the characters a file name cannot hold (on Windows too) with "_".</summary>
    public static string MakeSafeFileName(string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(fileName.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "_" : safe;
    }

    private static IEnumerable<string> Paragraphs(string body) =>
        body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
