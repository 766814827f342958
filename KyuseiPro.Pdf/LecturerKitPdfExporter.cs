/*
 * Builds the lecturer kit PDF for a class: handouts for the students first, the lecturer's answer
 * pages after them, so the handout pages can be printed alone. Export checks the request, registers
 * the bundled Mincho font and builds one PdfReportContext (the kit has no design theme of its own,
 * so the standard theme applies). The worksheet page lists the chart's cells with the masked ones
 * left blank to fill in; the quiz page asks the questions with their choices and no answers; the
 * lecturer pages give every cell's answer (masked ones marked), the solving steps with their
 * formulas, and each question's answer and explanation. Pages without content (no steps, no quiz)
 * are left out. Each page calls ConfigurePage first and AddFooter last and takes its colours from
 * the context palette. A failure while rendering or saving comes back as a result with an empty
 * path.
 */
using FortuneKit.Domain;
using FortuneKit.Pdf;
using KyuseiPro.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KyuseiPro.Pdf;

/// <summary>
/// 講習会講師キットPDF（プロ版）。受講者用ワークシート・小テストと、講師用の解答・解き方の手順。
/// </summary>
public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// The same family name is passed to EnsureRegistered and to the report context, so renaming it
    /// here changes both together.
    /// </summary>
    private const string FontName = "KyuseiMincho";
    /// <summary>
    /// These files are looked up in resources/fonts under the application's base directory and
    /// registered under FontName before any page is composed.
    /// </summary>
    private static readonly string[] BundledFontFiles = { "ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf" };

    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        // These checks throw ArgumentException rather than returning a failed result, and they run
        // before the output folder or font is touched. The try block further down covers only
        // rendering and saving.
        if (string.IsNullOrWhiteSpace(request.MaterialLabel)) throw new ArgumentException("Material label is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        // Both the worksheet table and the answer table are built from Fields. A list with no
        // masked fields still passes and yields a worksheet that asks for 0 blanks (空欄の0か所).
        if (request.Fields.Count == 0) throw new ArgumentException("Worksheet fields are required.", nameof(request));
        // CreateDirectory does nothing when the folder already exists, so repeated exports into
        // one folder are fine.
        Directory.CreateDirectory(request.OutputDirectory);
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        var ctx = new PdfReportContext(
            request.Profile ?? KyuseiBranding.DefaultProfile,
            request.IsTrial,
            FontName,
            KyuseiPremiumDesignThemes.Resolve(null),
            "体験版\u3000SAMPLE",
            "【体験版・SAMPLE】 ");
        // The level label appears in every page heading, the file name and the result message.
        var level = LevelLabel(request.Level);

        // Pages come out in the order they are added. With an empty quiz, the handout part is the
        // worksheet alone and the answer page follows it directly.
        var document = Document.Create(container =>
        {
            AddWorksheetPage(container, ctx, request, level);
            if (request.Quiz.Count > 0) AddQuizPage(container, ctx, request, level);
            AddAnswerPage(container, ctx, request, level);
        });

        // The whole name goes through MakeSafeFileName, and the second-level timestamp separates
        // exports of the same label and level. The name is shaped as
        // label_yyyyMMdd_HHmmss_講師キット_level.pdf.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.MaterialLabel}_{DateTime.Now:yyyyMMdd_HHmmss}_講師キット_{level}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);
        try
        {
            // GeneratePdf renders the whole document to a byte array before anything is written.
            // An exception from rendering or from the write is caught below.
            File.WriteAllBytes(path, document.GeneratePdf());
        }
        catch (Exception ex)
        {
            // A failure gives an empty path with zero size and zero pages, and the message carries
            // the exception text. Callers can tell failure from success by the empty path.
            return new LecturerKitPdfResult(string.Empty, 0L, 0, DateTimeOffset.Now, $"講師キットPDFの作成に失敗しました。詳細: {ex.Message}");
        }

        // Example: 9 fields with 3 masked and 5 quiz questions give the message
        // 講師キット（初級・空欄3/9・小テスト5問）を作成しました。
        var masked = request.Fields.Count(f => f.IsMasked);
        // Size and page count are read back from the file just written, not from the in-memory
        // bytes.
        return new LecturerKitPdfResult(path, new FileInfo(path).Length, PdfPageCounter.Count(path), DateTimeOffset.Now,
            $"講師キット（{level}・空欄{masked}/{request.Fields.Count}・小テスト{request.Quiz.Count}問）を作成しました。");
    }

    private static string LevelLabel(LecturerKitLevel level) => level == LecturerKitLevel.Intermediate ? "中級" : "初級";

    /// <summary>
    /// Any value other than Male or Female, including an unset one, prints as 未設定.
    /// </summary>
    private static string GenderLabel(Gender gender) => gender switch
    {
        Gender.Male => "男性",
        Gender.Female => "女性",
        _ => "未設定",
    };

    /// <summary>
    /// This is one logical page; QuestPDF carries the field table onto further sheets if it runs
    /// past the first.
    /// </summary>
    private static void AddWorksheetPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, string level)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "命式ワークシート", $"{request.MaterialLabel}　{level}　受講者用");
                column.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // The key column is a fixed 120 points wide, and the value column takes
                        // the remaining width.
                        c.ConstantColumn(120);
                        c.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日", $"{request.BirthDate:yyyy年M月d日}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "性別", GenderLabel(request.Gender));
                    // The empty value leaves a blank line where the student writes their name.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "受講者名", "");
                });
                // This counts masked fields the same way as the result message, so the number
                // asked for here matches the 空欄 count there.
                column.Item().PaddingTop(14).Text($"空欄の{request.Fields.Count(f => f.IsMasked)}か所を求めて書き入れましょう。").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(8).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(130);
                        c.RelativeColumn();
                    });
                    foreach (var field in request.Fields)
                    {
                        // Each field adds exactly two cells, a label then a value, filling one row
                        // of the two-column table. Adding or dropping a cell here would shift
                        // every later row.
                        table.Cell().Background(p.Washi).BorderBottom(0.8f).BorderColor(p.Line).Padding(9).Text(field.Label).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        // A masked cell stays empty with a bracket to write in; the answer is on the lecturer page.
                        table.Cell().BorderBottom(0.8f).BorderColor(p.Line).Padding(9).Text(field.IsMasked ? "（\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000）" : field.Answer)
                            .FontSize(10.5f).FontColor(field.IsMasked ? p.SubInk : p.Ink);
                    }
                });
                column.Item().PaddingTop(14).Text("メモ").FontSize(10).SemiBold().FontColor(p.Navy);
                // The empty text inside a fixed 150-point-high bordered box makes a blank memo
                // area.
                column.Item().PaddingTop(4).Border(1).BorderColor(p.Line).Height(150).Padding(6).Text("").FontSize(9);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddQuizPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, string level)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                // The subtitle shows Quiz.Count (for example 全5問), while each question prints its
                // own No as given, without renumbering.
                PdfReportComponents.AddHeading(column, ctx, "小テスト", $"{request.MaterialLabel}　{level}　全{request.Quiz.Count}問");
                foreach (var q in request.Quiz)
                {
                    // ShowEntire keeps each question, its choices and its answer bracket together,
                    // moving the block to the next sheet rather than splitting it.
                    column.Item().PaddingTop(12).ShowEntire().Column(box =>
                    {
                        box.Item().Text($"問{q.No}\u3000{q.Question}").FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        // All choices go on one line as label．text, separated by two full-width
                        // spaces.
                        box.Item().PaddingTop(4).Text(string.Join("\u3000\u3000", q.Choices.Select(c => $"{c.Label}．{c.Text}"))).FontSize(10).LineHeight(1.6f);
                        box.Item().PaddingTop(4).Text("答え（\u3000\u3000\u3000）").FontSize(10).FontColor(p.SubInk);
                    });
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// This page is added unconditionally: the field table and its note always appear, and only the
    /// steps and quiz sections depend on content.
    /// </summary>
    private static void AddAnswerPage(IDocumentContainer container, PdfReportContext ctx, LecturerKitPdfRequest request, string level)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "解答と解き方（講師用）", $"{request.MaterialLabel}　{level}");
                column.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(130);
                        c.RelativeColumn();
                    });
                    foreach (var field in request.Fields)
                    {
                        // The ★ prefix marks the fields left blank on the worksheet, matching the
                        // note printed under this table.
                        PdfReportComponents.AddKeyValueRow(table, ctx, field.IsMasked ? $"★ {field.Label}" : field.Label, field.Answer);
                    }
                });
                column.Item().PaddingTop(4).Text("★ はワークシートで空欄にした項目です。").FontSize(8.6f).FontColor(p.SubInk);

                if (request.HintSteps.Count > 0)
                {
                    column.Item().PaddingTop(16).Text("解き方の手順").FontSize(12).SemiBold().FontColor(p.Navy);
                    foreach (var step in request.HintSteps)
                    {
                        column.Item().PaddingTop(8).Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(9).Column(box =>
                        {
                            box.Item().Text($"手順{step.No}\u3000{step.Title}").FontSize(10).SemiBold().FontColor(p.Navy);
                            // The formula line is set in the accent colour so it stands out from
                            // the step's explanation.
                            box.Item().PaddingTop(3).Text(step.Formula).FontSize(9.6f).SemiBold().FontColor(p.Enji);
                            box.Item().PaddingTop(3).Text(step.Explanation).FontSize(9f).LineHeight(1.55f);
                        });
                    }
                }

                if (request.Quiz.Count > 0)
                {
                    column.Item().PaddingTop(16).Text("小テストの解答").FontSize(12).SemiBold().FontColor(p.Navy);
                    foreach (var q in request.Quiz)
                    {
                        // AnswerText is printed as supplied and is not derived from the choices'
                        // IsCorrect flags.
                        column.Item().PaddingTop(8).Text($"問{q.No}\u3000正解：{q.AnswerText}").FontSize(10).SemiBold().FontColor(p.Enji);
                        // Every choice flagged IsCorrect gets ◎, so a question with two correct
                        // choices shows two marks.
                        column.Item().PaddingTop(2).Text(string.Join("\u3000", q.Choices.Select(c => (c.IsCorrect ? "◎" : "") + $"{c.Label}．{c.Text}"))).FontSize(8.8f).FontColor(p.SubInk);
                        column.Item().PaddingTop(2).Text(q.Explanation).FontSize(9f).LineHeight(1.55f);
                    }
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
