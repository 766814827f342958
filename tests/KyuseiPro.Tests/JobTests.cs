/*
 * Jobs followed through the program's own non-WPF code, from what the GUI offers to what the PDF
 * layer does.
 */
using KyuseiPro.Pdf;

namespace KyuseiPro.Tests;

public sealed class JobTests : IDisposable
{
    private readonly PresentationTestHost _host = new();

    public void Dispose() => _host.Cleanup();

    [Fact]
    public void G12_DesignPickerOffersEveryStandardAndPremiumDesignThePdfLayerKnows()
    {
        var shell = _host.Shell;
        var ids = shell.PdfDesignThemeOptions.Select(o => o.Id).ToList();

        Assert.Equal(
            FortuneKit.Pdf.ReportDesignThemes.All.Concat(KyuseiPremiumDesignThemes.PremiumOnly).Select(t => t.Id),
            ids);
        Assert.Equal(shell.SelectedDesignThemeId, ids[0]);
        // An id the resolver does not know would silently print the default design.
        Assert.All(shell.PdfDesignThemeOptions, o => Assert.Equal(o.Id, KyuseiPremiumDesignThemes.Resolve(o.Id).Id));
    }
}
