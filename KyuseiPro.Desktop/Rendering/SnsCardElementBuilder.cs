/*
 * Builds the WPF element tree for one social-media card, which the PNG exporter then lays out and
 * renders. Build makes a two-row grid. The chosen template's content panel goes in the star row,
 * wrapped in a shrink-only Viewbox, and the practitioner footer sits in the auto row below it.
 * Each template helper turns a content record from SnsContentBuilder into stacked TextBlocks, all
 * created through Text. Font sizes scale with card width and vertical gaps scale with card height,
 * so a story card and a square card of the same width share type sizes and differ only in spacing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KyuseiPro.Application.Operations;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;
using KyuseiPro.Text;

namespace KyuseiPro.Desktop.Rendering;

public static class SnsCardElementBuilder
{
    /// <summary>
    /// Returns the whole card at exactly width by height, and every helper gets the three brushes
    /// from ThemeColors so text and rules match the background. engine and chart are read only by
    /// the monthly and yearly templates, and the yearly one uses just date.Year.
    /// </summary>
    public static FrameworkElement Build(IKyuseiCalculationEngine engine, KyuseiChart chart, SnsCardTemplateKind template, DateOnly date, SnsCardColorThemeKind theme, FortuneKit.Application.Operations.PractitionerProfile profile, double width, double height)
    {
        var (bg, fg, muted) = ThemeColors(theme);
        // Padding is 7% of width, for example 75.6 on a 1080-wide card. Padding both sides leaves
        // 928.8 for each content panel.
        var pad = width * 0.07;
        var root = new Grid { Width = width, Height = height, Background = bg };
        // Row 1 is Auto, so the footer takes its natural height first and row 0 gets whatever
        // height remains for the scaled content.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // An unlisted template falls back to an empty panel, which leaves a card with only the
        // background and the footer.
        FrameworkElement inner = template switch
        {
            SnsCardTemplateKind.DailyNichiban => BuildTodayNichiban(SnsContentBuilder.BuildTodayNichiban(date), fg, muted, width, height, pad),
            SnsCardTemplateKind.MonthlyKippou => BuildMonthlyKippou(SnsContentBuilder.BuildMonthlyKippou(engine, chart, date), fg, muted, width, height, pad),
            SnsCardTemplateKind.YearlyStarThemes => BuildYearlyStarThemes(SnsContentBuilder.BuildYearlyStarThemes(engine, date.Year), fg, muted, width, height, pad),
            _ => new StackPanel(),
        };

        // Wrapping happens after the template panel is fully built, so the Viewbox measures the
        // finished content.
        var fitted = WrapToFit(inner);
        Grid.SetRow(fitted, 0);
        root.Children.Add(fitted);
        var footer = BuildFooter(profile, fg, muted, pad);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    // 中身がカードからあふれても見切れず、
    // Viewboxで縦横比を保ったまま縮小のみ行い、カード内に必ず収まるようにする。
    private static Viewbox WrapToFit(FrameworkElement content) => new()
    {
        Child = content,
        Stretch = Stretch.Uniform,
        StretchDirection = StretchDirection.DownOnly,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
    };

    /// <summary>
    /// Returns the background, main-text and muted-text brushes. Navy parses the default branding
    /// accent hex, so an unparsable value there makes card building throw. Any theme not listed
    /// gets the white background.
    /// </summary>
    private static (Brush Bg, Brush Fg, Brush Muted) ThemeColors(SnsCardColorThemeKind theme)
    {
        return theme switch
        {
            SnsCardColorThemeKind.Navy => (Brush(Application.Operations.KyuseiBranding.DefaultProfile.AccentColorHex), Brushes.White, Brush(185, 194, 208)),
            SnsCardColorThemeKind.Kinari => (Brush(243, 235, 221), Brush(31, 36, 48), Brush(124, 115, 99)),
            _ => (Brushes.White, Brush(31, 36, 48), Brush(107, 114, 128)),
        };
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private static FrameworkElement BuildTodayNichiban(SnsTodayNichibanCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        panel.Children.Add(Text($"{card.Date:yyyy年M月d日}の日盤ワンポイント", width * 0.042, muted, TextAlignment.Center));
        // The day kanshi is the headline at 16% of width, which is 172.8 on a 1080-wide card.
        panel.Children.Add(Text(card.DayKanshi, width * 0.16, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.03, 0, 0)));
        panel.Children.Add(Text($"日家九星　{card.StarName}（{card.TonType}）", width * 0.06, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.02, 0, 0)));
        panel.Children.Add(Text(card.Keywords, width * 0.036, fg, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.04, 0, 0)));
        return panel;
    }

    private static FrameworkElement BuildMonthlyKippou(SnsMonthlyKippouCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        panel.Children.Add(Text($"{card.MonthStart:yyyy年M月}の吉方位", width * 0.05, muted, TextAlignment.Center));
        panel.Children.Add(Text($"本命 {card.HonmeiName}・月命 {card.GetsumeiName}", width * 0.032, muted, TextAlignment.Center, margin: new Thickness(0, height * 0.01, 0, height * 0.03)));
        // An empty direction list shows a fixed message instead of a blank line. Otherwise the
        // directions are joined with full-width spaces and wrap if they exceed the panel.
        var directions = card.KippouDirections.Count == 0 ? "特に取りやすい吉方位はありません" : string.Join("　", card.KippouDirections);
        panel.Children.Add(Text(directions, width * 0.09, fg, TextAlignment.Center, bold: true, wrap: true));
        panel.Children.Add(Text("年盤・月盤とも凶方位に該当せず、吉星が回る方位です（九星気学の枠内のみの判定）。", width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.04, 0, 0)));
        return panel;
    }

    private static FrameworkElement BuildYearlyStarThemes(SnsYearlyStarThemesCard card, Brush fg, Brush muted, double width, double height, double pad)
    {
        var panel = new StackPanel { Width = width - pad * 2, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        panel.Children.Add(Text($"{card.Year}年　九星別・今年のテーマ", width * 0.05, fg, TextAlignment.Center, bold: true));
        panel.Children.Add(Text("同会法（後天定位盤の巡り）から見た、各星の今年の基調", width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.01, 0, height * 0.03)));

        var grid = new Grid();
        // Adds one star-sized row per entry in card.Rows, so a card with no rows gives an empty
        // grid between the heading and the note.
        for (var i = 0; i < card.Rows.Count; i++) grid.RowDefinitions.Add(new RowDefinition());
        // Column weights of 1.3 : 0.6 : 2.2 split a 928.8-wide panel into about 294.5, 135.9 and
        // 498.4 for the star name, symbol and phase.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.2, GridUnitType.Star) });

        for (var i = 0; i < card.Rows.Count; i++)
        {
            var row = card.Rows[i];
            var star = Text(row.StarName, width * 0.032, fg, TextAlignment.Left, bold: true);
            Grid.SetRow(star, i); Grid.SetColumn(star, 0);
            grid.Children.Add(star);

            var symbol = Text(row.Symbol, width * 0.036, fg, TextAlignment.Center, bold: true);
            Grid.SetRow(symbol, i); Grid.SetColumn(symbol, 1);
            grid.Children.Add(symbol);

            var tag = Text(row.PhaseName, width * 0.028, muted, TextAlignment.Left);
            Grid.SetRow(tag, i); Grid.SetColumn(tag, 2);
            grid.Children.Add(tag);

            // Each separator shares its row's cell, draws only a bottom edge and spans all three
            // columns. The last row gets none, so no rule sits above the closing note.
            if (i < card.Rows.Count - 1)
            {
                var sep = new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 0, 0, 1), Opacity = 0.3, Margin = new Thickness(0, 4, 0, 4) };
                Grid.SetRow(sep, i); Grid.SetColumnSpan(sep, 3);
                grid.Children.Add(sep);
            }
        }
        panel.Children.Add(grid);

        panel.Children.Add(Text("運気の目安（◎○△▲×）は既存の同会法の判定をそのまま使っています。断定ではなく1年の過ごし方の参考としてご覧ください。", width * 0.024, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.03, 0, 0)));
        return panel;
    }

    private static FrameworkElement BuildFooter(FortuneKit.Application.Operations.PractitionerProfile profile, Brush fg, Brush muted, double pad)
    {
        var panel = new StackPanel { Margin = new Thickness(pad, 0, pad, pad) };
        var line = new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 1, 0, 0), Opacity = 0.4, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(line);
        // A blank or whitespace practitioner name shows only the brand. Otherwise the brand and
        // name are joined by a full-width space.
        var who = string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : $"{profile.Brand}　{profile.PractitionerName}";
        // The footer uses a fixed size of 22 instead of a width-scaled one, and it sits outside
        // the Viewbox, so it never shrinks when the content overflows.
        panel.Children.Add(Text(who, 22, fg, TextAlignment.Center, bold: true));
        return panel;
    }

    /// <summary>
    /// Every card text goes through here. Sizes below 10 are raised to 10, text stays on one line
    /// unless wrap is set, and a missing margin becomes zero.
    /// </summary>
    private static TextBlock Text(string text, double fontSize, Brush foreground, TextAlignment alignment, bool bold = false, bool wrap = false, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = Math.Max(10, fontSize),
        Foreground = foreground,
        FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
        TextAlignment = alignment,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = margin ?? new Thickness(0),
    };
}
