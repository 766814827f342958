/*
 * Draws a nine-star direction board onto a private Canvas that always works in a fixed 520-unit
 * square, then scales it with a ScaleTransform to the largest square that fits the control. The
 * control listens to a ShellViewModel taken from DataContext, and any relevant property change
 * triggers a full Redraw, which clears the canvas and rebuilds every shape. The Mode property
 * chooses which list of plate cells ResolveCells reads. Drawing order sets the stacking: sector
 * fills first, then rings and dividers, then the 24 compass labels, and the centre palace last so
 * it covers what lies under it.
 */
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using TextAlignment = System.Windows.TextAlignment;
using WpfPolygon = System.Windows.Shapes.Polygon;

namespace KyuseiPro.Desktop.Controls;

/// <summary>九星盤（宮盤と方位線）を WPF Canvas に描く。
/// 520×520 の論理座標で描き、表示サイズに合わせて拡大縮小する。</summary>
public sealed class KyuseiBoard : Control
{
    /// <summary>
    /// Mode picks the cell list in ResolveCells; the default "selected", like any unknown string,
    /// falls through to SelectedPlateCells, and every change rebuilds the board through Redraw.
    /// </summary>
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode),
        typeof(string),
        typeof(KyuseiBoard),
        new FrameworkPropertyMetadata("selected", FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((KyuseiBoard)d).Redraw()));

    private const double LogicalSize = 520;
    private const double Pad = 10;
    private const double TitleH = 24;
    private const double OuterR = 238;
    /// <summary>
    /// With Pad 10 and OuterR 238, the outer ring spans x 10 to 486 and, shifted down by TitleH, y
    /// 34 to 510, so it stays inside the 520 square.
    /// </summary>
    private static readonly double Cx = Pad + OuterR; // 248
    private static readonly double Cy = Pad + OuterR + TitleH; // 272
    /// <summary>
    /// The canvas is the only visual child; Redraw always empties and refills its Children, so no
    /// shape survives from one redraw to the next.
    /// </summary>
    private readonly Canvas _canvas;
    private readonly ScaleTransform _scale;

    /// <summary>
    /// The view model currently subscribed to, kept so its PropertyChanged handler can be removed
    /// when DataContext changes.
    /// </summary>
    private ShellViewModel? _shell;

    public string Mode
    {
        get => (string)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public KyuseiBoard()
    {
        // The canvas keeps its logical 520×520 size for layout and only its RenderTransform scale
        // follows the control's size, so all drawing code can use fixed coordinates.
        _canvas = new Canvas { Width = LogicalSize, Height = LogicalSize };
        _canvas.ClipToBounds = false;
        _scale = new ScaleTransform(1, 1);
        _canvas.RenderTransform = _scale;
        // Registering the canvas as visual and logical child, together with the
        // VisualChildrenCount and GetVisualChild overrides, is what makes it render inside this
        // control without a template.
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += OnDataContextChanged;
        MinHeight = 420;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing first stops the previous view model from still triggering redraws here; a
        // DataContext that is not a ShellViewModel leaves _shell null and the board empty.
        if (_shell is not null) _shell.PropertyChanged -= OnShellPropertyChanged;
        _shell = DataContext as ShellViewModel;
        if (_shell is not null) _shell.PropertyChanged += OnShellPropertyChanged;
        Redraw();
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties feed the cells or the sector layout; other notifications are
        // ignored so unrelated changes do not rebuild the board.
        switch (e.PropertyName)
        {
            case nameof(ShellViewModel.SelectedPlateCells):
            case nameof(ShellViewModel.Presenter):
            case nameof(ShellViewModel.SelectedAnnualPlateCells):
            case nameof(ShellViewModel.SelectedKichihouPlateCells):
            case nameof(ShellViewModel.SelectedHourPlateCells):
            case nameof(ShellViewModel.SectorMode):
            case nameof(ShellViewModel.SelectedMovingYearPlateCells):
            case nameof(ShellViewModel.SelectedMovingMonthPlateCells):
                Redraw();
                break;
        }
    }

    /// <summary>現在のセクター分割モード。Shell 未接続時は既定値。</summary>
    private CompassSectorMode CurrentSectorMode => _shell?.SectorMode ?? CompassSectorMode.EqualFortyFive;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        // Picks a square side: 480 when both sides are unbounded, the bounded side when only one
        // is, otherwise the shorter one, and never below MinHeight 420; for example 600×500 gives
        // 500 and 300×900 gives 420.
        double s = Math.Max(double.IsInfinity(constraint.Width) ? double.IsInfinity(constraint.Height) ? 480 : constraint.Height : double.IsInfinity(constraint.Height) ? constraint.Width : Math.Min(constraint.Width, constraint.Height), MinHeight);
        _canvas.Measure(new Size(LogicalSize, LogicalSize));
        return new Size(s, s);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        // Fits the 520 square into the shorter side and centres it; an 800×600 slot gives size
        // 600, a ratio of about 1.154 and a horizontal offset of 100. The 0.0001 floor keeps the
        // scale above zero.
        double size = Math.Max(0.0001, Math.Min(arrangeBounds.Width, arrangeBounds.Height));
        double ratio = size / LogicalSize;
        _scale.ScaleX = ratio;
        _scale.ScaleY = ratio;
        double ox = (arrangeBounds.Width - size) / 2;
        double oy = (arrangeBounds.Height - size) / 2;
        _canvas.Arrange(new Rect(ox, oy, LogicalSize, LogicalSize));
        return arrangeBounds;
    }

    private IReadOnlyList<PlateCell> ResolveCells()
    {
        // Without a view model there is nothing to draw; the birth plates go through Presenter,
        // which may be null, so they also fall back to an empty list.
        if (_shell is null) return Array.Empty<PlateCell>();
        return Mode switch
        {
            "birthYear" => _shell.Presenter?.BirthYearPlateCells ?? Array.Empty<PlateCell>(),
            "birthMonth" => _shell.Presenter?.BirthMonthPlateCells ?? Array.Empty<PlateCell>(),
            "selectedAnnual" => _shell.SelectedAnnualPlateCells,
            "selectedKichihou" => _shell.SelectedKichihouPlateCells,
            "selectedHour" => _shell.SelectedHourPlateCells,
            "selectedMovingYear" => _shell.SelectedMovingYearPlateCells,
            "selectedMovingMonth" => _shell.SelectedMovingMonthPlateCells,
            _ => _shell.SelectedPlateCells
        };
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        var cells = ResolveCells();
        // An empty list leaves the canvas cleared, so a missing view model or plate shows as a
        // blank board.
        if (cells.Count == 0) return;

        // The centre is kept out of the direction map; two outer cells with the same DirectionKey
        // would make ToDictionary throw.
        var byDir = cells.Where(c => !c.IsCenter).ToDictionary(c => c.DirectionKey, c => c);
        var center = cells.FirstOrDefault(c => c.IsCenter);

        // セクター分割モードに応じて各宮を描く（既定は各方位45°）。
        foreach (var dir in CompassGeometry.SectorOrder)
        {
            // Directions that have no cell are skipped, so their sector stays unpainted.
            if (byDir.TryGetValue(dir, out var cell)) DrawSector(dir, cell);
        }
        // Rings and divider lines come after the fills so the lines stay visible on top of them.
        DrawRingsAndDividers();
        DrawTwentyFourMountains();
        // Drawn last so its white disc and star label sit above everything near the centre.
        if (center is not null) DrawCenter(center);
    }

    /// <summary>1 宮分のセクターを塗り、方位名・星・殺のラベルを配置する。</summary>
    private void DrawSector(Direction direction, PlateCell cell)
    {
        double azimuth = CompassGeometry.AzimuthOf(direction);
        var (startDeg, endDeg) = CompassGeometry.SectorRange(direction, CurrentSectorMode);
        // Any bad-direction flag or a non-empty SatsuText shades the sector, and shading wins over
        // the good-direction fill; a cell that is both IsKippou and shaded gets the Shade fill but
        // the ○ marker below.
        bool shadeRing = cell.IsGoousatsu || cell.IsAnkensatsu || cell.IsHa || cell.SatsuText.Length > 0;
        Brush fill = shadeRing ? ChartColors.Shade : (cell.IsKippou || cell.IsMaxKippou) ? ChartColors.AccentSoft : Brushes.White;

        var sector = BuildFilledPolygon(
            CompassGeometry.SectorOutline(Cx, Cy, CompassGeometry.CenterCircleR, CompassGeometry.InnerR, startDeg, endDeg, 8),
            fill,
            ChartColors.Grid,
            1);
        _canvas.Children.Add(sector);

        if (cell.IsMaxKippou)
        {
            const double mr = 190.39999999999998;
            // The highlight is a 6-unit band whose outer edge is at mr, spanning the same angles
            // as the sector.
            var accentRing = CompassGeometry.SectorOutline(Cx, Cy, mr - 6, mr, startDeg, endDeg, 8);
            _canvas.Children.Add(BuildFilledPolygon(accentRing, ChartColors.Accent, null, 0));
        }

        // Marker priority is ◎ for the best direction, then ○, then × for shaded cells; with no
        // marker the label is just the direction name.
        string marker = cell.IsMaxKippou ? "◎" : cell.IsKippou ? "○" : shadeRing ? "×" : "";
        string directionLabel = marker.Length > 0 ? $"{KyuseiStarTables.DirectionName(direction)} {marker}" : KyuseiStarTables.DirectionName(direction);

        // The three labels sit on the sector's azimuth at 0.40, 0.58 and 0.75 of OuterR, about 95,
        // 138 and 179 units from the centre.
        var (l1x, l1y) = CompassGeometry.PointAtRadiusRatio(Cx, Cy, OuterR, 0.40, azimuth);
        AddCenteredText(directionLabel, l1x, l1y, 11.5, ChartColors.Muted, FontWeights.Normal);

        var (l2x, l2y) = CompassGeometry.PointAtRadiusRatio(Cx, Cy, OuterR, 0.58, azimuth);
        AddCenteredText($"{cell.StarLabel} {cell.StarNo}", l2x, l2y, 18, ChartColors.Ink, FontWeights.SemiBold);

        // An explicit SatsuText wins; otherwise the first set flag in the order Goousatsu,
        // Ankensatsu, Ha supplies the text.
        string satsu = cell.SatsuText.Length > 0 ? cell.SatsuText : cell.IsGoousatsu ? "五黄殺" : cell.IsAnkensatsu ? "暗剣殺" : cell.IsHa ? cell.HaLabel : "";
        if (satsu.Length > 0)
        {
            var (l3x, l3y) = CompassGeometry.PointAtRadiusRatio(Cx, Cy, OuterR, 0.75, azimuth);
            // Long texts are cut to 12 characters plus an ellipsis and wrap within 96 units.
            AddCenteredText(Truncate(satsu, 12), l3x, l3y, 10, ChartColors.Muted, FontWeights.Normal, maxWidth: 96);
        }
    }

    private void DrawRingsAndDividers()
    {
        _canvas.Children.Add(BuildCircle(OuterR, null, ChartColors.Ink, 1.4));
        _canvas.Children.Add(BuildCircle(CompassGeometry.InnerR, null, ChartColors.Grid, 1));
        _canvas.Children.Add(BuildCircle(CompassGeometry.CenterCircleR, null, ChartColors.Grid, 1));
        // Dividers use the same CurrentSectorMode as DrawSector, so lines and sector fills follow
        // the same split.
        foreach (var ((ax, ay), (bx, by)) in CompassGeometry.SectorDividerLines(Cx, Cy, OuterR, CurrentSectorMode))
        {
            var line = new Line { X1 = ax, Y1 = ay, X2 = bx, Y2 = by, Stroke = ChartColors.Grid, StrokeThickness = 1 };
            _canvas.Children.Add(line);
        }
    }

    private void DrawTwentyFourMountains()
    {
        foreach (var (label, deg, isMain) in CompassGeometry.TwentyFourMountains)
        {
            // Each of the 24 labels is placed on the outer ring by its degree; main ones are drawn
            // bold in ink and the rest in the muted colour.
            var (x, y) = CompassGeometry.MountainLabelPoint(Cx, Cy, OuterR, deg);
            AddCenteredText(label, x, y, 13, isMain ? ChartColors.Ink : ChartColors.Muted, isMain ? FontWeights.Bold : FontWeights.Normal);
        }
    }

    private void DrawCenter(PlateCell center)
    {
        const double r = CompassGeometry.CenterCircleR;
        _canvas.Children.Add(BuildCircle(r, Brushes.White, ChartColors.Ink, 1.4));
        // The caption sits 0.55 of the centre radius above the centre point, with the star label
        // just below it.
        AddCenteredText("中宮", Cx, Cy - r * 0.55, 11, ChartColors.Muted, FontWeights.Normal);
        AddCenteredText($"{center.StarLabel} {center.StarNo}", Cx, Cy + 4, 20, ChartColors.Ink, FontWeights.Bold);
    }

    private Path BuildCircle(double r, Brush? fill, Brush stroke, double thickness)
    {
        // All circles share the board centre Cx, Cy, so only the radius differs between them.
        var g = new EllipseGeometry(new Point(Cx, Cy), r, r);
        return new Path { Data = g, Fill = fill, Stroke = stroke, StrokeThickness = thickness };
    }

    private static WpfPolygon BuildFilledPolygon(IReadOnlyList<(double X, double Y)> points, Brush? fill, Brush? stroke, double thickness)
    {
        var poly = new WpfPolygon { Fill = fill, Stroke = stroke, StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round };
        // Points are added in order, and the polygon closes itself back to the first point.
        foreach (var (x, y) in points) poly.Points.Add(new Point(x, y));
        return poly;
    }

    private void AddCenteredText(string text, double cx, double cy, double fontSize, Brush foreground, FontWeight weight, double? maxWidth = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = foreground,
            FontWeight = weight,
            TextAlignment = TextAlignment.Center,
        };
        if (maxWidth is not null) { tb.TextWrapping = TextWrapping.Wrap; tb.MaxWidth = maxWidth.Value; }
        // Measuring with unlimited space gives the text's natural size, and half of it is
        // subtracted so that (cx, cy) becomes the text's centre; with maxWidth set, wrapping caps
        // the width and the height grows instead.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = tb.DesiredSize;
        Canvas.SetLeft(tb, cx - size.Width / 2);
        Canvas.SetTop(tb, cy - size.Height / 2);
        _canvas.Children.Add(tb);
    }

    /// <summary>
    /// A 15-character text becomes its first 12 characters plus "…"; texts of 12 or fewer
    /// characters are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;
}
