/*
 * Renders a card built by SnsCardElementBuilder into a PNG in the request's output directory and
 * reports the path, pixel size and file length. Export creates the directory, picks the pixel
 * dimensions, builds the element, lays it out off-screen and encodes it.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using FortuneKit.Application.Operations;

namespace KyuseiPro.Desktop.Rendering;

/// <summary>SNSカードPNG書き出しの描画側アダプター（WPF RenderTargetBitmap使用）。</summary>
public sealed class SnsCardImageExporter : ISnsCardImageExporter
{
    private readonly IKyuseiCalculationEngine _engine;
    public SnsCardImageExporter(IKyuseiCalculationEngine engine) => _engine = engine;

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        // Creating the directory first lets the later File.Create succeed when the folder does not
        // exist yet. An existing directory is left as it is.
        Directory.CreateDirectory(request.OutputDirectory);
        var (width, height) = SizeOf(request.Size);
        var element = SnsCardElementBuilder.Build(_engine, request.ReferenceChart, request.Template, request.Date, request.ColorTheme, request.Profile, width, height);
        var fileName = SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme);
        var path = Path.Combine(request.OutputDirectory, fileName);

        RenderElementToPng(element, path, width, height);
        var info = new FileInfo(path);
        return new SnsCardExportResult(path, width, height, info.Length);
    }

    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request) => Enumerable.Range(0, 7).Select(day => Export(request with { Date = request.Date.AddDays(day) })).ToList();

    /// <summary>
    /// Portrait cards are 1080 by 1920, and every other size is 1080 by 1080.
    /// </summary>
    private static (int Width, int Height) SizeOf(SnsCardSizeKind size) => size == SnsCardSizeKind.Portrait ? (1080, 1920) : (1080, 1080);

    private static void RenderElementToPng(FrameworkElement element, string outputPath, int width, int height)
    {
        // The element is never placed in a window, so layout must be forced here. Without Measure
        // and Arrange it would render at zero size.
        element.Measure(new System.Windows.Size(width, height));
        element.Arrange(new System.Windows.Rect(0, 0, width, height));
        element.UpdateLayout();

        // At 96 dpi one layout unit equals one pixel, so a 1080-unit card fills the 1080-pixel
        // bitmap exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file of the same name. The using closes the stream
        // when this method returns, so the FileInfo in Export sees the finished length.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }
}
