/*
 * Builds SVG markup as plain strings for several charts: the direction compass plate, the annual,
 * lifetime and monthly fortune charts, a table of lucky days, and two-person compatibility
 * figures. Each public method makes its own StringBuilder, writes a root svg element and a white
 * background rect, appends shapes and text in painting order, and closes the tag. The class holds
 * no state beyond the colour constants, so calls can come in any order. Every number goes through
 * F and most caller text goes through Trunc and Esc before it is inserted. The compatibility
 * builders share DrawPersonCard and ShortRelation, and BuildCompatibilitySvg repeats the figure
 * and score layouts on one taller canvas.
 */
using System.Globalization;
using System.Text;
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>
/// SVG文字列生成の純粋関数。WPF 非依存。SVG XML生成（文字列）のため
/// Windows依存なしに純粋C#でテスト可能。
/// </summary>
public static class KyuseiSvgBuilder
{
    /// <summary>
    /// Shared palette. Sectors under a satsu are filled with Shade and lucky sectors with Light.
    /// Accent marks plotted data and the maximum-lucky ring, and Current is used only for the
    /// present-age marker of the lifetime chart.
    /// </summary>
    private const string Ink = "#1A1410";    // 文字・枠
    private const string Sub = "#555555";    // 補助文字
    private const string Line = "#CCCCCC";   // 罫線
    private const string Shade = "#E8E8E8";  // 淡墨
    private const string Light = "#F2F2F2";
    private const string Accent = "#1F2A30"; // 差し色
    private const string Current = "#C0392B"; // 現在の状態（イマ）専用

    /// <summary>方位盤。方位ごとの区画・九星・殺の表示、二十四山、中宮。</summary>
    public static string BuildPlateSvg(KyuseiPlate plate, IReadOnlyList<DirectionJudgement>? judgements,
                                        CompassSectorMode mode = CompassSectorMode.EqualFortyFive)
    {
        // The canvas is 26 px taller than it is wide, which leaves a title band, so the centre
        // sits at y 286. With rOuter 250 the outer circle spans x 10 to 510 and y 36 to 536,
        // inside the 520 by 546 canvas.
        const double cx = 260, cy = 286, rOuter = 250, w = 520, h = 520 + 26;
        // A null judgements list becomes empty, so every later lookup misses and only the plate's
        // own flags mark sectors. Two judgements with the same Direction make ToDictionary throw.
        var byDir = (judgements ?? Array.Empty<DirectionJudgement>()).ToDictionary(j => j.Direction);

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(w)} {F(h)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(w)}' height='{F(h)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(10)}' y='20' font-size='14' font-weight='bold' fill='{Ink}'>{Esc(Trunc(plate.Label, 30))}</text>");

        const double innerR = 75;    // 中宮円の半径
        const double outerR = 205;   // 区画リングの外周半径

        // Each direction draws its sector, then an optional accent ring, then three labels at
        // radius ratios 0.4, 0.58 and 0.75 of rOuter. These are 100, 145 and 187.5 px from the
        // centre, all between innerR 75 and outerR 205.
        foreach (var dir in CompassGeometry.SectorOrder)
        {
            double azHere = CompassGeometry.AzimuthOf(dir);
            var (s0, s1) = CompassGeometry.SectorRange(dir, mode);
            // A direction missing from plate.Stars falls back to the centre star number.
            int star = plate.Stars.GetValueOrDefault(dir, plate.CenterStarNo);
            var info = KyuseiStarTables.Get(star);

            bool isG = plate.GoousatsuDirection == dir, isA = plate.AnkensatsuDirection == dir, isH = plate.HaDirection == dir;
            byDir.TryGetValue(dir, out var j);
            // The plate's flags count even when there is no judgement for the direction, so a
            // five-yellow, dark-sword or ha direction is shaded without one.
            bool hasSatsu = (j?.Satsu.Count ?? 0) > 0 || isG || isA || isH;
            bool isKippou = j?.IsKippou == true, isMaxK = j?.IsMaxKippou == true;

            // 淡墨塗り
            string fill = hasSatsu ? Shade : (isKippou || isMaxK) ? Light : "#FFFFFF";
            string sectorD = CompassGeometry.SectorPathD(cx, cy, innerR, outerR, s0, s1);
            // The fill picks Shade before Light. A direction that is lucky but also under a satsu
            // is therefore shaded.
            sb.Append($"<path d='{sectorD}' fill='{fill}' stroke='{Line}' stroke-width='1'/>");

            // 最大吉方の差し色
            if (isMaxK)
            {
                const double RingOuter = 199.99999999999997;
                // The band runs from about 194 to 200 px, which is 6 px thick and sits about 5 px
                // inside the outerR circle drawn later.
                string ringD = CompassGeometry.SectorPathD(cx, cy, RingOuter - 6, RingOuter, s0, s1);
                sb.Append($"<path d='{ringD}' fill='{Accent}' stroke='none'/>");
            }

            string dirName = KyuseiStarTables.DirectionName(dir);
            // The mark uses a different order from the fill: ◎ beats ○, which beats ×. A sector
            // that is both kippou and satsu shows ○ on a shaded fill.
            string mark = isMaxK ? "◎" : isKippou ? "○" : hasSatsu ? "×" : "";
            string dirLabel = mark.Length > 0 ? dirName + " " + mark : dirName;

            var (lx1, ly1) = CompassGeometry.PointAtRadiusRatio(cx, cy, rOuter, 0.4, azHere);
            sb.Append($"<text x='{F(lx1)}' y='{F(ly1)}' text-anchor='middle' font-size='12' fill='{Sub}'>{Esc(dirLabel)}</text>");

            var (starX, starY) = CompassGeometry.PointAtRadiusRatio(cx, cy, rOuter, 0.58, azHere);
            sb.Append($"<text x='{F(starX)}' y='{F(starY)}' text-anchor='middle' font-size='19' font-weight='bold' fill='{Ink}'>{Esc(info.ShortName)} {star}</text>");

            // The judgement's satsu names, joined by "-", take priority. Otherwise the plate flags
            // are checked in the order five-yellow, dark-sword, then ha, and ha uses
            // plate.HaLabel. The result is cut to 12 characters plus an ellipsis.
            string satsuText = j is { Satsu.Count: > 0 }
                ? string.Join("-", j.Satsu.Select(KyuseiStarTables.SatsuName))
                : isG ? "五黄殺" : isA ? "暗剣殺" : isH ? plate.HaLabel : "";
            if (!string.IsNullOrEmpty(satsuText))
            {
                var (sx, sy) = CompassGeometry.PointAtRadiusRatio(cx, cy, rOuter, 0.75, azHere);
                sb.Append($"<text x='{F(sx)}' y='{F(sy)}' text-anchor='middle' font-size='10.5' fill='{Sub}'>{Esc(Trunc(satsuText, 12))}</text>");
            }
        }

        // The rings are drawn after every sector, so their strokes lie over the sector edges.
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(rOuter)}' fill='none' stroke='{Ink}' stroke-width='1.2'/>");
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(outerR)}' fill='none' stroke='{Line}' stroke-width='1'/>");
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(innerR)}' fill='none' stroke='{Line}' stroke-width='1'/>");

        foreach (var ((dx1, dy1), (dx2, dy2)) in CompassGeometry.SectorDividerLines(cx, cy, rOuter, mode))
        {
            sb.Append($"<line x1='{F(dx1)}' y1='{F(dy1)}' x2='{F(dx2)}' y2='{F(dy2)}' stroke='{Line}' stroke-width='1'/>");
        }

        // The twenty-four mountain labels are drawn at positions from CompassGeometry. Bold
        // entries use Ink and the rest use Sub. The +4 shift lowers the baseline so the text sits
        // roughly centred on the point.
        foreach (var (mt, mdeg, isBold) in CompassGeometry.TwentyFourMountains)
        {
            var (ux, uy) = CompassGeometry.MountainLabelPoint(cx, cy, rOuter, mdeg);
            string weight = isBold ? "bold" : "normal";
            string color = isBold ? Ink : Sub;
            sb.Append($"<text x='{F(ux)}' y='{F(uy + 4)}' text-anchor='middle' font-size='12.5' font-weight='{weight}' fill='{color}'>{Esc(mt)}</text>");
        }

        // The white-filled centre disc is drawn after the dividers and mountain labels, so
        // anything already drawn inside radius 75 is covered by it.
        sb.Append($"<circle cx='{F(cx)}' cy='{F(cy)}' r='{F(innerR)}' fill='#FFFFFF' stroke='{Ink}' stroke-width='1.2'/>");
        var ch = KyuseiStarTables.Get(plate.CenterStarNo);
        // The 中宮 caption sits 0.42 × 75 = 31.5 px above the centre, and the centre star sits 6 px
        // below it.
        sb.Append($"<text x='{F(cx)}' y='{F(cy - innerR * 0.42)}' text-anchor='middle' font-size='11' fill='{Sub}'>中宮</text>");
        sb.Append($"<text x='{F(cx)}' y='{F(cy + 6)}' text-anchor='middle' font-size='21' font-weight='bold' fill='{Ink}'>{Esc(ch.ShortName)} {plate.CenterStarNo}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>年運グラフ。0-100の線グラフ。</summary>
    public static string BuildAnnualGraphSvg(IReadOnlyList<AnnualFortuneRow> rows)
    {
        // Y maps score 0 to the baseline at 190 and score 100 to 34. Score 50 gives 190 - 78 =
        // 112, and out-of-range scores are clamped, so 120 also plots at 34.
        const double width = 640, height = 236, x0 = 46, x1 = 620, y0 = 190, plotHeight = 156;
        double Y(int score) => y0 - plotHeight * Math.Clamp(score, 0, 100) / 100.0;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(x0)}' y='18' font-size='13' font-weight='bold' fill='{Ink}'>年運（9年）</text>");
        sb.Append($"<line x1='{F(x0)}' y1='{F(y0)}' x2='{F(x1)}' y2='{F(y0)}' stroke='{Line}' stroke-width='1'/>");
        // With no rows, only the title and baseline are emitted.
        if (rows.Count == 0) { sb.Append("</svg>"); return sb.ToString(); }

        // Five dashed lines are drawn from y 34 down to 190 in steps of 39.
        for (int gy = 0; gy <= 4; gy++) // 100/75/50/25/0 の補助線
        {
            double gyv = y0 - plotHeight + plotHeight * gy / 4.0;
            sb.Append($"<line x1='{F(x0)}' y1='{F(gyv)}' x2='{F(x1)}' y2='{F(gyv)}' stroke='{Line}' stroke-width='0.5' stroke-dasharray='3,3'/>");
        }

        // Points are spread evenly from x0 to x1. Nine rows give 574 / 8 = 71.75 px apart.
        // Math.Max keeps a single row from dividing by zero and places it at x0.
        double cell = (x1 - x0) / Math.Max(1, rows.Count - 1);
        var pathData = new StringBuilder();
        for (int i = 0; i < rows.Count; i++)
        {
            double x = x0 + i * cell, yV = Y(rows[i].Score);
            // The first point opens the path with M, and later points extend it with L.
            pathData.Append(i == 0 ? "M" + F(x) + "," + F(yV) : " L" + F(x) + "," + F(yV));
        }

        sb.Append($"<path d='{pathData}' fill='none' stroke='{Accent}' stroke-width='2.2'/>");

        for (int i = 0; i < rows.Count; i++) // 点と年
        {
            var row = rows[i];
            double x = x0 + i * cell, yV = Y(row.Score);
            sb.Append($"<circle cx='{F(x)}' cy='{F(yV)}' r='4' fill='{Accent}'/>");
            // The year label sits at y 208, and the palace name, cut to 4 characters, sits at y
            // 224.
            sb.Append($"<text x='{F(x)}' y='{F(208)}' text-anchor='middle' font-size='11' fill='{Ink}'>{row.Year}</text>");
            sb.Append($"<text x='{F(x)}' y='{F(224)}' text-anchor='middle' font-size='10' fill='{Sub}'>{Esc(Trunc(KyuseiStarTables.PalaceName(row.DoukaiPalace), 4))}</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }
    
    /// <summary>人生運気サイクル図（0-100歳の運気カーブ／八方塞がりの年に●印・本ソフト独自指標）。</summary>
    public static string BuildLifeFortuneCycleSvg(KyuseiChart chart,
                                                   IReadOnlyList<AnnualFortuneRow> lifetimeRows)
    {
        // yTop + span equals y0, so Y maps score 100 to 44 and score 0 to the baseline at 190.
        const double width = 760, height = 236, x0 = 46, x1 = 740, y0 = 190, yTop = 44, span = 146;
        double Y(int score) => yTop + span * (1 - Math.Clamp(score, 0, 100) / 100.0);

        var sb = new StringBuilder();
        // 34 extra pixels below height hold the two footnote lines at height and height + 16.
        double H = height + 34;
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(H)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(H)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(x0)}' y='18' font-size='14' font-weight='bold' fill='{Ink}'>人生運気サイクル図（0-100歳-同会9年周期）</text>");
        sb.Append($"<line x1='{F(x0)}' y1='{F(y0)}' x2='{F(x1)}' y2='{F(y0)}' stroke='{Ink}' stroke-width='1'/>");
        // With no rows, only the disclaimer line is written.
        if (lifetimeRows.Count == 0)
        {
            sb.Append($"<text x='{F(x0)}' y='{F(height)}' font-size='10' fill='{Sub}'>※ 本図は本ソフト独自の可視化であり、特定流派固有の図法ではありません。</text>");
            sb.Append("</svg>");
            return sb.ToString();
        }

        string[] lv = { "×", "▲", "△", "○", "◎" };
        // Level n is drawn at score n × 20, so level 1, marked ×, is at y 44 + 146 × 0.8 = 160.8
        // and level 5, marked ◎, is at the top. The labels are right-aligned at x 36.
        for (int level = 1; level <= 5; level++) // 運気レベル1-5 の補助線（5が上）
        {
            int scoreLvl = level * 20;
            double gyv = yTop + span * (1 - scoreLvl / 100.0);
            sb.Append($"<line x1='{F(x0)}' y1='{F(gyv)}' x2='{F(x1)}' y2='{F(gyv)}' stroke='{Line}' stroke-width='0.5' stroke-dasharray='3,3'/>");
            sb.Append($"<text x='{F(36)}' y='{F(gyv + 4)}' text-anchor='end' font-size='11' fill='{Sub}'>{lv[level - 1]}</text>");
        }

        // The row index is taken as the age. For 101 rows, maxAge is 100 and X advances 694 / 100
        // = 6.94 px per year.
        int maxAge = lifetimeRows.Count - 1;
        double X(int ageIndex) => x0 + (x1 - x0) * ageIndex / (double)Math.Max(1, maxAge);

        var fill = new StringBuilder();
        // The area path starts and ends on the baseline and is closed with Z, forming a filled
        // region under the curve. It is drawn before the line so the stroke stays on top.
        fill.Append($"M{F(X(0))},{F(y0)}");
        for (int ai = 0; ai < lifetimeRows.Count; ai++)
            fill.Append($" L{F(X(ai))},{F(Y(lifetimeRows[ai].Score))}");
        fill.Append($" L{F(X(maxAge))},{F(y0)} Z");
        sb.Append($"<path d='{fill}' fill='{Light}' stroke='none'/>");

        var line = new StringBuilder();
        for (int ai = 0; ai < lifetimeRows.Count; ai++)
        {
            double x = X(ai), yV = Y(lifetimeRows[ai].Score);
            line.Append(ai == 0 ? "M" + F(x) + "," + F(yV) : " L" + F(x) + "," + F(yV));
        }
        sb.Append($"<path d='{line}' fill='none' stroke='{Accent}' stroke-width='1.8'/>");

        // A dot is placed on the curve for every row whose doukai palace is the centre.
        for (int ai = 0; ai < lifetimeRows.Count; ai++) // 八方塞がり（中宮回座）の年に●
            if (lifetimeRows[ai].DoukaiPalace == Palace.Chu)
                sb.Append($"<circle cx='{F(X(ai))}' cy='{F(Y(lifetimeRows[ai].Score))}' r='2.6' fill='{Ink}'/>");

        // 横軸目盛（10歳刻みで歳数）
        for (int ai = 0; ai <= maxAge; ai += 10)
            sb.Append($"<text x='{F(X(ai))}' y='{F(206)}' text-anchor='middle' font-size='10.5' fill='{Ink}'>{ai}</text>");

        // 現在年の印 + イマ
        int currentAge = DateTime.Now.Year - chart.SetsuYear;
        // currentAge comes from the clock's year minus chart.SetsuYear, so the same input can
        // render differently in another year. The marker appears only when that age falls inside 0
        // to maxAge.
        if (currentAge >= 0 && currentAge <= maxAge)
        {
            double x = X(currentAge);
            sb.Append($"<line x1='{F(x)}' y1='{F(40)}' x2='{F(x)}' y2='{F(y0)}' stroke='{Current}' stroke-width='1.2' stroke-dasharray='4,3'/>");
            sb.Append($"<text x='{F(x)}' y='{F(36)}' text-anchor='middle' font-size='10.5' fill='{Current}'>イマ {currentAge}</text>");
        }

        // The legend and disclaimer are placed at y height and height + 16, inside the extra 34 px
        // band.
        sb.Append($"<text x='{F(x0)}' y='{F(height)}' font-size='10' fill='{Sub}'>◎○△▲×は運気レベル1〜5（同会法の通説に基づく本ソフト独自の指標）／●は八方塞がり（中宮回座）の年</text>");
        sb.Append($"<text x='{F(x0)}' y='{F(height + 16)}' font-size='10' fill='{Sub}'>※ 本図は本ソフト独自の可視化であり、特定流派固有の図法ではありません。的中や成果を保証するものではありません。</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>月運グラフ（0-100・棒＋記号）。</summary>
    public static string BuildMonthlyGraphSvg(IReadOnlyList<MonthlyFortuneRow> rows)
    {
        const double width = 640, height = 230, x0 = 30, x1 = 620, y0 = 190, plotHeight = 156;

        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(x0)}' y='18' font-size='13' font-weight='bold' fill='{Ink}'>月運（12ヶ月）</text>");
        sb.Append($"<line x1='{F(x0)}' y1='{F(y0)}' x2='{F(x1)}' y2='{F(y0)}' stroke='{Line}' stroke-width='1'/>");
        if (rows.Count == 0) { sb.Append("</svg>"); return sb.ToString(); }

        // Each slot is bw + 6 wide, so bars fill x0 to x1 except a 6 px gap after each one. Twelve
        // rows give bw = 590 / 12 - 6 ≈ 43.2.
        double bw = (x1 - x0) / rows.Count - 6;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            double x = x0 + i * (bw + 6);
            // Bars grow up from the baseline at y0. Score 75 gives a height of 117 and a top at
            // 73. Scores are clamped to 0 to 100.
            double hv = plotHeight * Math.Clamp(row.Score, 0, 100) / 100.0;
            double yv = y0 - hv; // 棒の上端（下端は y0）
            sb.Append($"<rect x='{F(x)}' y='{F(yv)}' width='{F(bw)}' height='{F(hv)}' fill='{Accent}'/>");
            sb.Append($"<text x='{F(x + bw / 2)}' y='{F(206)}' text-anchor='middle' font-size='11' fill='{Ink}'>{row.MonthNo}</text>");
            // The symbol is drawn 6 px above the top of its bar, so it follows the bar's height.
            sb.Append($"<text x='{F(x + bw / 2)}' y='{F(yv - 6)}' text-anchor='middle' font-size='11' fill='{Sub}'>{Esc(row.Symbol)}</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>吉方位カレンダー。日付/日干支/吉方位の表（表示のみ・計算なし）。</summary>
    public static string BuildKichihouCalendarSvg(KichihouCalendarResult result)
    {
        // RecommendedDays is used when it has entries. Otherwise days is an empty list, so
        // result.Days never produces rows.
        var days = result.RecommendedDays.Count > 0 ? result.RecommendedDays : result.Days.Take(0).ToList();
        // rowCount is at least 1, so an empty table still has room for the no-days message. Empty
        // gives a height of 72 + 26 + 20 = 118, and ten days give 352.
        int rowCount = Math.Max(1, days.Count);
        const double width = 640, x0 = 16, x1 = 624, yTitle = 20, yMeta = 38, yLine = 66, yRow0 = 72, rowH = 26;
        double height = yRow0 + rowCount * rowH + 20; // 表の下余白
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(x0)}' y='{yTitle}' font-size='14' font-weight='bold' fill='{Ink}'>吉方位カレンダー</text>");
        // A null FilterDirection is shown as 全方位 in the period line.
        string filt = result.FilterDirection is { } f ? KyuseiStarTables.DirectionName(f) : "全方位";
        sb.Append($"<text x='{F(x0)}' y='{yMeta}' font-size='11' fill='{Sub}'>期間 {Esc(result.From.ToString("yyyy-MM-dd"))} - {Esc(result.To.ToString("yyyy-MM-dd"))}（{Esc(filt)}）</text>");
        double colDate = x0, colDayKanshi = 146, colBest = 246; // 日付／日干支／吉方位
        sb.Append($"<line x1='{F(x0)}' y1='{F(yLine)}' x2='{F(x1)}' y2='{F(yLine)}' stroke='{Ink}' stroke-width='1'/>");
        sb.Append($"<text x='{F(colDate)}' y='{F(60)}' font-size='11' fill='{Sub}'>日付</text>");
        sb.Append($"<text x='{F(colDayKanshi)}' y='{F(60)}' font-size='11' fill='{Sub}'>日干支</text>");
        sb.Append($"<text x='{F(colBest)}' y='{F(60)}' font-size='11' fill='{Sub}'>吉方位</text>");
        if (days.Count == 0)
        {
            sb.Append($"<text x='{F(x0)}' y='{F(90)}' font-size='12' fill='{Sub}'>該当日はありません</text>");
        }
        else
        {
            for (int i = 0; i < days.Count; i++)
            {
                var d = days[i];
                double rowY = yRow0 + i * rowH;
                // Odd rows get a stripe 608 px wide, exactly x1 - x0, offset 2 px below the row
                // top.
                if (i % 2 == 1) sb.Append($"<rect x='{F(x0)}' y='{F(rowY + 2)}' width='{F(608)}' height='{F(rowH)}' fill='{Light}'/>");
                sb.Append($"<text x='{F(colDate)}' y='{F(rowY + 18)}' font-size='11' fill='{Ink}'>{Esc(d.Date.ToString("yyyy-MM-dd"))}</text>");
                sb.Append($"<text x='{F(colDayKanshi)}' y='{F(rowY + 18)}' font-size='11' fill='{Ink}'>{Esc(d.DayKanshi)}</text>");
                // The best directions are joined with "-" and cut to 34 characters so they fit the
                // last column.
                string bestStr = string.Join("-", d.BestDirections.Select(KyuseiStarTables.DirectionName));
                sb.Append($"<text x='{F(colBest)}' y='{F(rowY + 18)}' font-size='11' fill='{Ink}'>{Esc(Trunc(bestStr, 34))}</text>");
            }
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>相性分析の結果をSVG2枚（図解＋テーマ別スコアバー）で生成する。</summary>
    public static IReadOnlyList<string> BuildCompatibilitySvgs(KyuseiCompatibilityResult result)
        => new[] { BuildCompatibilityFigureSvg(result), BuildCompatibilityScoreSvg(result) };

    /// <summary>相性分析の図解（人物カード＋関係表記）。</summary>
    public static string BuildCompatibilityFigureSvg(KyuseiCompatibilityResult result)
    {
        const double width = 640, height = 160;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        // The title separates 相性 from the names with a full-width space, and each name is cut to
        // 10 characters.
        sb.Append($"<text x='{F(16)}' y='24' font-size='14' font-weight='bold' fill='{Ink}'>相性\u3000{Esc(Trunc(result.A.Profile.DisplayName, 10))} x {Esc(Trunc(result.B.Profile.DisplayName, 10))}</text>");
        // 人物カード（氏名/本命/月命/五行）
        double cardX1 = 16, cardX2 = 404;
        // Cards 220 px wide at x 16 and 404 end at 236 and 624, which leaves 16 px margins and a
        // 168 px gap for the relation labels.
        DrawPersonCard(sb, cardX1, 40, 220, 96, result.A.Profile.DisplayName, result.A.Honmei, result.A.Getsumei);
        DrawPersonCard(sb, cardX2, 40, 220, 96, result.B.Profile.DisplayName, result.B.Honmei, result.B.Getsumei);
        // 関係表記（本命/月命）
        double lineY = 88;
        // The connector runs across the gap at y 88, the vertical middle of the cards (40 + 96 /
        // 2). Both relation labels centre on x 320.
        sb.Append($"<line x1='{F(cardX1 + 220)}' y1='{F(lineY)}' x2='{F(cardX2)}' y2='{F(lineY)}' stroke='{Accent}' stroke-width='2'/>");
        sb.Append($"<text x='{F((cardX1 + 220 + cardX2) / 2)}' y='{F(lineY - 10)}' text-anchor='middle' font-size='12' font-weight='bold' fill='{Accent}'>主 {Esc(ShortRelation(result.HonmeiRelationLabel))}</text>");
        sb.Append($"<text x='{F((cardX1 + 220 + cardX2) / 2)}' y='{F(lineY + 20)}' text-anchor='middle' font-size='11' fill='{Sub}'>内面 {Esc(ShortRelation(result.GetsumeiRelationLabel))}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>相性分析のテーマ別スコアのバー図。</summary>
    public static string BuildCompatibilityScoreSvg(KyuseiCompatibilityResult result)
    {
        var scores = result.ThemeScores;
        // The canvas height is a 40 px header, plus 34 px per theme, plus 20 px of margin. Five
        // themes give 230.
        double scoreH = 40 + scores.Count * 34 + 20;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(640)} {F(scoreH)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(640)}' height='{F(scoreH)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(16)}' y='24' font-size='12' font-weight='bold' fill='{Ink}'>テーマ別スコア（総合 {result.TotalScore}）</text>");
        int bi = 0;
        // Rows follow ThemeScores' enumeration order. Each bar track is 300 px wide, so a score of
        // 64 fills 192 px, and the raw value is printed at x 410.
        foreach (var kv in scores)
        {
            string label = kv.Key;
            int sv = kv.Value;
            double rowY = 40 + bi * 34;
            sb.Append($"<text x='{F(12)}' y='{F(rowY + 16)}' font-size='12' fill='{Ink}'>{Esc(Trunc(label, 5))}</text>");
            sb.Append($"<rect x='{F(100)}' y='{F(rowY + 4)}' width='{F(300)}' height='16' fill='{Light}' stroke='{Line}' stroke-width='0.6'/>");
            double fillW = 300 * Math.Clamp(sv, 0, 100) / 100.0;
            sb.Append($"<rect x='{F(100)}' y='{F(rowY + 4)}' width='{F(fillW)}' height='16' fill='{Accent}'/>");
            sb.Append($"<text x='{F(410)}' y='{F(rowY + 16)}' font-size='11' fill='{Ink}'>{sv}</text>");
            bi++;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>相性分析の図解とテーマ別スコアを1枚にまとめたSVG。</summary>
    public static string BuildCompatibilitySvg(KyuseiCompatibilityResult result)
    {
        const double width = 640;
        // The same figure block is followed by score rows starting at y 176, below the cards that
        // end at 136. The height is 176 + 34 per theme + 30.
        double height = 176 + result.ThemeScores.Count * 34 + 30;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {F(width)} {F(height)}' font-family='sans-serif'>");
        sb.Append($"<rect x='0' y='0' width='{F(width)}' height='{F(height)}' fill='#FFFFFF'/>");
        sb.Append($"<text x='{F(16)}' y='24' font-size='14' font-weight='bold' fill='{Ink}'>{Esc(Trunc(result.A.Profile.DisplayName, 10))} x {Esc(Trunc(result.B.Profile.DisplayName, 10))}</text>");
        // 人物カード（氏名/本命/月命/五行）
        double cardX1 = 16, cardX2 = 404;
        DrawPersonCard(sb, cardX1, 40, 220, 96, result.A.Profile.DisplayName, result.A.Honmei, result.A.Getsumei);
        DrawPersonCard(sb, cardX2, 40, 220, 96, result.B.Profile.DisplayName, result.B.Honmei, result.B.Getsumei);
        // 関係表記（本命/月命）
        double lineY = 88;
        sb.Append($"<line x1='{F(cardX1 + 220)}' y1='{F(lineY)}' x2='{F(cardX2)}' y2='{F(lineY)}' stroke='{Accent}' stroke-width='2'/>");
        sb.Append($"<text x='{F((cardX1 + 220 + cardX2) / 2)}' y='{F(lineY - 10)}' text-anchor='middle' font-size='12' font-weight='bold' fill='{Accent}'>主 {Esc(ShortRelation(result.HonmeiRelationLabel))}</text>");
        sb.Append($"<text x='{F((cardX1 + 220 + cardX2) / 2)}' y='{F(lineY + 20)}' text-anchor='middle' font-size='11' fill='{Sub}'>内面 {Esc(ShortRelation(result.GetsumeiRelationLabel))}</text>");
        // テーマ別スコアバー
        double scoreY = 176;
        // The score heading sits 12 px above the first row. The rows reuse the layout of
        // BuildCompatibilityScoreSvg, offset by scoreY.
        sb.Append($"<text x='{F(16)}' y='{F(scoreY - 12)}' font-size='12' font-weight='bold' fill='{Ink}'>テーマ別スコア（総合 {result.TotalScore}）</text>");
        int i = 0;
        foreach (var kv in result.ThemeScores)
        {
            double rowY = scoreY + i * 34;
            sb.Append($"<text x='{F(12)}' y='{F(rowY + 16)}' font-size='12' fill='{Ink}'>{Esc(Trunc(kv.Key, 5))}</text>");
            sb.Append($"<rect x='{F(100)}' y='{F(rowY + 4)}' width='{F(300)}' height='16' fill='{Light}' stroke='{Line}' stroke-width='0.6'/>");
            double fillW = 300 * Math.Clamp(kv.Value, 0, 100) / 100.0;
            sb.Append($"<rect x='{F(100)}' y='{F(rowY + 4)}' width='{F(fillW)}' height='16' fill='{Accent}'/>");
            sb.Append($"<text x='{F(410)}' y='{F(rowY + 16)}' font-size='11' fill='{Ink}'>{kv.Value}</text>");
            i++;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // 内部ヘルパ

    private static void DrawPersonCard(StringBuilder sb, double x, double y, double w, double h,
        string name, KyuseiStarInfo honmei, KyuseiStarInfo getsumei)
    {
        // The card is filled with Light, and text lines sit at y + 20, 46, 68 and 88 within its 96
        // px height. The element line is taken from honmei only.
        sb.Append($"<rect x='{F(x)}' y='{F(y)}' width='{F(w)}' height='{F(h)}' fill='{Light}' stroke='{Line}' stroke-width='1'/>");
        sb.Append($"<text x='{F(x + w / 2)}' y='{F(y + 20)}' text-anchor='middle' font-size='13' font-weight='bold' fill='{Ink}'>氏名\u3000{Esc(Trunc(name, 10))}</text>");
        sb.Append($"<text x='{F(x + w / 2)}' y='{F(y + 46)}' text-anchor='middle' font-size='14' fill='{Ink}'>本命-{Esc(honmei.ShortName)}-{honmei.No}</text>");
        sb.Append($"<text x='{F(x + w / 2)}' y='{F(y + 68)}' text-anchor='middle' font-size='14' fill='{Ink}'>月命-{Esc(getsumei.ShortName)}-{getsumei.No}</text>");
        sb.Append($"<text x='{F(x + w / 2)}' y='{F(y + 88)}' text-anchor='middle' font-size='11' fill='{Sub}'>五行-{Esc(ChartPresenter.GogyoLabel(honmei.Element))}</text>");
    }

    /// <summary>
    /// Formats with at most one decimal and the invariant culture, so a comma never appears as the
    /// decimal mark. For example, 112.0 becomes "112" and 43.1666 becomes "43.2".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// A null string becomes empty. The ampersand is replaced first so the entities added
    /// afterwards are not escaped again.
    /// </summary>
    private static string Esc(string? s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    /// <summary>
    /// Keeps the first max UTF-16 characters and appends an ellipsis. A 14-character string with
    /// max 12 becomes 13 characters long.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>関係表記の短縮（例: "三合・会合（吉）" → "三合・会合"）。</summary>
    private static string ShortRelation(string label)
    {
        // Cuts at the first full-width opening parenthesis. If the parenthesis is at index 0 or is
        // absent, the whole label is returned.
        int idx = label.IndexOf('（');
        return idx > 0 ? label.Substring(0, idx) : label;
    }
}
