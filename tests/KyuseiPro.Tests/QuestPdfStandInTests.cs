/*
 * What 002_KyuseiProPdf relies on from the QuestPDF stand-in (stubs/QuestPDF): long tables flow
 * over pages with their header repeated and Japanese text kept searchable, the PNG preview has one
 * image per PDF page, and ShowEntire content moves to the next page but throws when no page can
 * hold it (ThemeDetailPdfExporter turns that exception into its failure message).
 */
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;

namespace KyuseiPro.Tests;

public class QuestPdfStandInTests
{
    private static Document MonthTable(int rows) => Document.Create(container => container.Page(page =>
    {
        page.Size(PageSizes.A4);
        page.Margin(40);
        page.DefaultTextStyle(x => x.FontFamily("KyuseiMincho").FontSize(10));
        page.Content().Column(column =>
        {
            column.Item().Text("吉方位カレンダー").FontSize(18).SemiBold().FontColor("#33355E");
            column.Item().PaddingTop(6).Text("年盤・月盤・日盤の3盤を合算し、ご本人の本命星・月命星から吉方位となる日を判定した祐気取りの目安です。長い説明文は列の幅で折り返されます。").FontSize(9.6f).LineHeight(1.6f);
            column.Item().PaddingTop(10).DefaultTextStyle(x => x.LineHeight(1.2f)).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(80);
                    c.RelativeColumn();
                    c.RelativeColumn(2);
                });
                table.Header(header =>
                {
                    foreach (string label in new[] { "日付", "日盤", "吉方位" })
                    {
                        header.Cell().Background("#33355E").Padding(4).Text(label).FontColor(Colors.White).FontSize(9).SemiBold();
                    }
                });
                for (int i = 0; i < rows; i++)
                {
                    string bg = i % 2 == 1 ? "#F7F3EA" : "#FFFFFF";
                    table.Cell().Background(bg).BorderBottom(0.6f).BorderColor("#D8D2C4").Padding(4).Text($"{i + 1}日").FontSize(9);
                    table.Cell().Background(bg).BorderBottom(0.6f).BorderColor("#D8D2C4").Padding(4).AlignCenter().Text("一白水星").FontSize(9).Bold().FontColor("#B23B3B");
                    table.Cell().Background(bg).BorderBottom(0.6f).BorderColor("#D8D2C4").Padding(4).Text("北・南東（最大吉方）").FontSize(9);
                }
            });
        });
    }));

    [Fact]
    public void LongTableFlowsOverPagesWithHeaderAndSearchableJapanese()
    {
        byte[] pdf = MonthTable(90).GeneratePdf();

        using var doc = PdfDocument.Open(pdf);
        Assert.True(doc.NumberOfPages >= 3, $"{doc.NumberOfPages} pages");
        // PdfPageCounter counts page objects in the raw bytes.
        Assert.Equal(doc.NumberOfPages, Regex.Matches(System.Text.Encoding.Latin1.GetString(pdf), @"/Type\s*/Page\b").Count);
        string all = string.Concat(doc.GetPages().Select(p => p.Text));
        Assert.Contains("吉方位カレンダー", all);
        Assert.Contains("90日", all);
        Assert.Contains("祐気取りの目安です。", all);
        Assert.Equal(90, Regex.Matches(all, "一白水星").Count);
        // The header row repeats on every page the table spans.
        Assert.All(doc.GetPages(), p => Assert.Contains("日付日盤吉方位", p.Text));
    }

    [Fact]
    public void PreviewHasOnePngPerPdfPage()
    {
        Document document = MonthTable(90);
        using var doc = PdfDocument.Open(document.GeneratePdf());

        var images = document.GenerateImages(new ImageGenerationSettings { RasterDpi = 150, ImageFormat = ImageFormat.Png, ImageCompressionQuality = ImageCompressionQuality.High }).ToList();

        Assert.Equal(doc.NumberOfPages, images.Count);
        Assert.All(images, png =>
        {
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
            // IHDR: an A4 page at 150 dpi is 1240 x 1754 px.
            Assert.Equal((1240, 1754), (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]));
        });
    }

    [Theory]
    [InlineData(20, 2)]
    [InlineData(200, 0)]
    public void ShowEntireMovesToNextPageOrThrowsWhenNoPageHoldsIt(int rows, int expectedPages)
    {
        Document document = Document.Create(container => container.Page(page =>
        {
            page.Margin(40);
            page.Content().Column(column =>
            {
                column.Item().Height(600).Text("");
                column.Item().PaddingTop(6).ShowEntire().Table(table =>
                {
                    table.ColumnsDefinition(c => c.RelativeColumn());
                    for (int i = 0; i < rows; i++)
                    {
                        table.Cell().PaddingVertical(1.8f).PaddingHorizontal(3.2f).Text($"{2024 + i}年（{30 + i}歳）").FontSize(7.6f).LineHeight(1.15f);
                    }
                });
            });
        }));

        if (expectedPages == 0)
        {
            Assert.Throws<InvalidOperationException>(() => document.GeneratePdf());
            return;
        }

        using var doc = PdfDocument.Open(document.GeneratePdf());
        Assert.Equal(expectedPages, doc.NumberOfPages);
        Assert.DoesNotContain("2024年", doc.GetPage(1).Text);
        Assert.Contains("2043年（49歳）", doc.GetPage(2).Text);
    }
}
