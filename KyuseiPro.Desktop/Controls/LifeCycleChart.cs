/*
 * Draws a lifetime score chart from ShellViewModel.LifeCycleRows onto a Canvas that fills the
 * control. Observe rebinds to the view model on every DataContext change and subscribes to the
 * rows collection. Row changes, size changes and every arrange pass all call Redraw, which clears
 * the canvas and rebuilds the grid lines, filled area, curve, dots, age labels and current-year
 * line from scratch. The horizontal axis treats the row index as age, and scores map onto a 0–100
 * vertical scale.
 */
using KyuseiPro.Presentation.Models;
using KyuseiPro.Presentation.ViewModels;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using WpfPolygon = System.Windows.Shapes.Polygon;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace KyuseiPro.Desktop.Controls;

/// <summary>一生運グラフ（年齢ごとのスコア／100・60・20の値域線／中殺年の点／今年の点線）を
/// WPF Canvas に描く。</summary>
public sealed class LifeCycleChart : Control
{
    private readonly Canvas _canvas = new();
    private ShellViewModel? _shell;
    /// <summary>
    /// The collection actually subscribed to, kept separately so the handler is removed from that
    /// same collection even after the view model changes.
    /// </summary>
    private INotifyCollectionChanged? _observed;

    public LifeCycleChart()
    {
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += (_, _) => Observe();
        SizeChanged += (_, _) => Redraw();
        MinHeight = 220;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        // Unbounded space falls back to 760 wide and MinHeight 220 tall.
        var size = new Size(double.IsInfinity(constraint.Width) ? 760 : constraint.Width,
                            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        // Redrawing on every arrange lets the shapes use the final ActualWidth and ActualHeight.
        Redraw();
        return arrangeBounds;
    }

    private void Observe()
    {
        if (_observed is not null) _observed.CollectionChanged -= OnRowsChanged;
        _shell = DataContext as ShellViewModel;
        _observed = _shell?.LifeCycleRows;
        if (_observed is not null) _observed.CollectionChanged += OnRowsChanged;
        Redraw();
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    private void Redraw()
    {
        _canvas.Children.Clear();
        var rows = _shell?.LifeCycleRows;
        if (rows is null || rows.Count == 0) return;

        // Before the first layout the actual sizes are zero, so the same 760 and MinHeight
        // fallbacks are used.
        double w = ActualWidth <= 0 ? 760 : ActualWidth;
        double h = ActualHeight <= 0 ? MinHeight : ActualHeight;
        const double padL = 26, padR = 14, padT = 16, padB = 32; // 左余白は Y 軸幅 26 を含む
        double plotW = w - padL - padR;
        double plotH = h - padT - padB;
        int maxAge = rows.Count - 1;

        // At 760×220 with 81 rows, plotW is 720 and plotH is 172, so X(40) is 386 and Y(60) is
        // 84.8; Max(1, maxAge) avoids dividing by zero when there is a single row, and scores
        // outside 0–100 are clamped to the plot edge.
        double X(int age) => padL + plotW * age / Math.Max(1, maxAge);
        double Y(int score) => padT + plotH * (1 - Math.Clamp(score, 0, 100) / 100.0);

        // 値域線 100/60/20
        foreach (var tick in new[] { 100, 60, 20 })
        {
            double y = Y(tick);
            _canvas.Children.Add(new Line { X1 = padL, Y1 = y, X2 = w - padR, Y2 = y, Stroke = ChartColors.Grid, StrokeThickness = 1 });
        }
        // Y=0 を底辺とする塗りポリゴン
        var area = new WpfPolygon { Fill = ChartColors.AccentSoft };
        // Starting and ending on the Y(0) baseline closes the filled area down to the bottom of
        // the plot.
        area.Points.Add(new Point(X(0), Y(0)));
        for (int i = 0; i < rows.Count; i++) area.Points.Add(new Point(X(i), Y(rows[i].Score)));
        area.Points.Add(new Point(X(maxAge), Y(0)));
        _canvas.Children.Add(area);
        // 一生運の曲線
        var poly = new Polyline { Stroke = ChartColors.Accent, StrokeThickness = 1.6 };
        // Added after the area so the line is drawn over the fill.
        for (int i = 0; i < rows.Count; i++) poly.Points.Add(new Point(X(i), Y(rows[i].Score)));
        _canvas.Children.Add(poly);
        // 中殺年の点標識
        foreach (var r in rows)
        {
            if (r.IsChu)
            {
                var dot = new Ellipse { Width = 5, Height = 5, Fill = ChartColors.Ink };
                // Dots and the current-year line use r.Age while the curve uses the row index, so
                // they meet the curve only when each row's Age equals its position.
                Canvas.SetLeft(dot, X(r.Age) - 2.5);
                Canvas.SetTop(dot, Y(r.Score) - 2.5);
                _canvas.Children.Add(dot);
            }
        }
        // X 軸ラベルを 10 刻み
        for (int a = 0; a <= maxAge; a += 10)
        {
            var tb = new TextBlock { Text = a.ToString(), FontSize = 10, Foreground = ChartColors.Muted };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Labels run every 10 years from 0 and are clamped to the control's width so the first
            // and last ones are not clipped.
            Canvas.SetLeft(tb, Math.Clamp(X(a) - tb.DesiredSize.Width / 2, 0, Math.Max(0, w - tb.DesiredSize.Width)));
            Canvas.SetTop(tb, h - padB + 8);
            _canvas.Children.Add(tb);
        }
        // 今年の位置に点線マーカー
        var currentRow = rows.FirstOrDefault(r => r.IsCurrent);
        if (currentRow is not null)
        {
            var x = X(currentRow.Age);
            var marker = new Line { X1 = x, Y1 = padT, X2 = x, Y2 = h - padB, Stroke = ChartColors.Current, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 } };
            _canvas.Children.Add(marker);
        }
    }
}
