/*
 * Converts compass directions into screen coordinates and SVG path data for a round direction
 * wheel. Azimuths run clockwise from north, and every drawing helper goes through PointAtAzimuth,
 * which applies ScreenDeg so that north lands below the centre. SectorRange gives each of the
 * eight directions an angular span under one of two width modes, and the divider, outline and path
 * helpers turn such spans into shapes. Radii are ratios of the outer radius, so the constants fit
 * any wheel size.
 */
using System.Globalization;
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Presentation.ViewModels;

public static class CompassGeometry
{
    /// <summary>外縁の半径比（1.0）。</summary>
    public const double OuterRatio = 1.0;
    /// <summary>二十四山リングの内側の半径比。</summary>
    public const double MountainRingInnerRatio = 0.82;
    /// <summary>扇形の外側の半径比。</summary>
    public const double SectorOuterRatio = 0.82;
    /// <summary>扇形の内側の半径比。</summary>
    public const double SectorInnerRatio = 0.30;
    /// <summary>中宮の半径比。</summary>
    public const double CenterRatio = SectorInnerRatio;
    /// <summary>二十四山テキストの描画半径比（外縁 1.0 と 0.82 の間）。</summary>
    public const double MountainLabelRatio = 0.91;
    /// <summary>デスクトップの方位盤（外縁半径 238）での扇形の外側の半径（= 238 × 扇形外側の比）。</summary>
    public const double InnerR = 238 * SectorOuterRatio;
    /// <summary>デスクトップの方位盤（外縁半径 238）での中宮の円の半径（= 238 × 中宮の比）。</summary>
    public const double CenterCircleR = 238 * CenterRatio;

    /// <summary>方位ごとの角度（度）を 0°=北・時計回りで返す。</summary>
    public static double AzimuthOf(Direction direction) => direction switch
    {
        Direction.North => 0,
        Direction.NorthEast => 45,
        Direction.East => 90,
        Direction.SouthEast => 135,
        Direction.South => 180,
        Direction.SouthWest => 225,
        Direction.West => 270,
        Direction.NorthWest => 315,
        _ => 0,
    };

    /// <summary>各方位の扇形の角度範囲（開始・終了、度）を返す。中心は適用外。</summary>
    /// <param name="mode"><see cref="CompassSectorMode.EqualFortyFive"/> は各方位とも中心±22.5°。
    /// <see cref="CompassSectorMode.TraditionalThirtySixty"/> は東西南北が ±15°（30°）、四隅が ±30°（60°）。</param>
    public static (double from, double to) SectorRange(Direction direction, CompassSectorMode mode)
    {
        // Center and any unlisted direction get azimuth 0 and so the north span.
        double a = AzimuthOf(direction);
        bool cardinal = direction is Direction.North or Direction.East or Direction.South or Direction.West;
        // Example: in traditional mode North gives (-15, 15) and NorthEast (15, 75); in equal mode
        // East gives (67.5, 112.5). In either mode the spans meet end to end around the full
        // circle.
        double delta = mode == CompassSectorMode.TraditionalThirtySixty ? (cardinal ? 15 : 30) : 22.5;
        // The start can be negative, as with North at -15; no wrap into 0–360 is needed because
        // the angles only reach cosine and sine.
        return (a - delta, a + delta);
    }

    /// <summary>方位角（0°=北・時計回り）を画面上の角度（0°=右、y 下向き）に変換する。北が下、東が左になる。</summary>
    public static double ScreenDeg(double az) => az + 90.0;

    public static (double X, double Y) PointAtAzimuth(double cx, double cy, double r, double az)
    {
        // Example: cx = cy = 100, r = 50 and az = 0 give screen angle 90°, cos 0 and sin 1, so the
        // point is (100, 150), below the centre on a y-down canvas.
        double rad = ScreenDeg(az) * Math.PI / 180.0;
        return (cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    /// <summary>二十四山テキストの位置。</summary>
    public static (double X, double Y) MountainLabelPoint(double cx, double cy, double outerRadius, double az)
        => PointAtAzimuth(cx, cy, outerRadius * MountainLabelRatio, az);

    /// <summary>8方位の扇形の境界線（各扇形の終端角）。<paramref name="mode"/> で扇形の角度幅を切り替える。</summary>
    public static IReadOnlyList<((double X1, double Y1) From, (double X2, double Y2) To)> SectorDividerLines(double cx, double cy, double outerRadius, CompassSectorMode mode = CompassSectorMode.EqualFortyFive)
    {
        var lines = new List<((double X1, double Y1) From, (double X2, double Y2) To)>(8);
        foreach (var dir in SectorOrder)
        {
            // Each sector's end angle is also the next sector's start, so the eight end edges draw
            // every boundary exactly once.
            double edge = SectorRange(dir, mode).to;
            var inner = PointAtAzimuth(cx, cy, outerRadius * SectorInnerRatio, edge);
            var outer = PointAtAzimuth(cx, cy, outerRadius * SectorOuterRatio, edge);
            lines.Add((inner, outer));
        }
        return lines;
    }

    /// <summary>
    /// 半径比と方位角から画面上の1点を返す。
    /// </summary>
    public static (double X, double Y) PointAtRadiusRatio(double cx, double cy, double outerRadius, double radiusRatio, double az)
        => PointAtAzimuth(cx, cy, outerRadius * radiusRatio, az);

    /// <summary>
    /// 扇形の輪郭点（半径 rInner〜rOuter）。内側の弧を <paramref name="azFrom"/>→<paramref name="azTo"/>、
    /// 外側の弧を <paramref name="azTo"/>→<paramref name="azFrom"/> の順にたどる。
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> SectorOutline(double cx, double cy, double rInner, double rOuter, double azFrom, double azTo, int arcSteps = 8)
    {
        // Each arc adds arcSteps + 1 points, hence the capacity; arcSteps must be at least 1
        // because it divides the span.
        var points = new List<(double X, double Y)>(arcSteps * 2 + 2);
        for (int i = 0; i <= arcSteps; i++)
        {
            double t = azFrom + (azTo - azFrom) * i / arcSteps;
            points.Add(PointAtAzimuth(cx, cy, rInner, t));
        }
        // Walking the outer arc backwards keeps the polygon's edges from crossing, and the closing
        // edge back to the first point is left to the renderer.
        for (int i = 0; i <= arcSteps; i++)
        {
            double t = azTo + (azFrom - azTo) * i / arcSteps;
            points.Add(PointAtAzimuth(cx, cy, rOuter, t));
        }
        return points;
    }

    /// <summary>
    /// 扇形を描く SVG path 文字列を返す。内側の azFrom 端から始め、内側の弧で azTo 端へ、外側へ直線で進み、
    /// 外側の弧で azFrom 端へ戻って閉じる。角度幅が180°を超えると大弧フラグが立つ。
    /// </summary>
    public static string SectorPathD(double cx, double cy, double rInner, double rOuter, double azFrom, double azTo)
    {
        var (x1, y1) = PointAtAzimuth(cx, cy, rInner, azFrom);
        var (x2, y2) = PointAtAzimuth(cx, cy, rInner, azTo);
        var (x3, y3) = PointAtAzimuth(cx, cy, rOuter, azTo);
        var (x4, y4) = PointAtAzimuth(cx, cy, rOuter, azFrom);

        double sweep = azTo - azFrom;
        double absSpan = Math.Abs(sweep);
        // A span over 180° needs the large-arc flag, because otherwise the two endpoints and the
        // radius select the shorter arc.
        int largeArc = absSpan > 180 ? 1 : 0;
        // On a y-down canvas the screen angle grows with azimuth, so sweep flag 1 follows
        // increasing azimuth, and the outer arc runs back with the opposite flag. Example: -15 to
        // 15 gives largeArc 0, inner flag 1 and outer flag 0.
        int arcCW = sweep >= 0 ? 1 : 0;
        int arcCCW = sweep >= 0 ? 0 : 1;

        string[] format = [
            $"M{F(x1)},{F(y1)}",                          // 始点（内側・azFrom）
            $"A{F(rInner)},{F(rInner)} 0 {largeArc} {arcCW} {F(x2)},{F(y2)}",   // 内側の弧（azTo へ）
            $"L{F(x3)},{F(y3)}",                          // 外側へ直線
            $"A{F(rOuter)},{F(rOuter)} 0 {largeArc} {arcCCW} {F(x4)},{F(y4)}",  // 外側の弧（azFrom へ）
            "Z",                                            // 閉じる
        ];
        return string.Join(" ", format);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator under any locale, as SVG path syntax
    /// requires; 150.0 prints as "150" and 1.23456 as "1.235".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// 扇形の並び順（方位角の昇順、北から時計回り）。
    /// </summary>
    public static readonly IReadOnlyList<Direction> SectorOrder =
    [
        Direction.North,
        Direction.NorthEast,
        Direction.East,
        Direction.SouthEast,
        Direction.South,
        Direction.SouthWest,
        Direction.West,
        Direction.NorthWest,
    ];

    /// <summary>二十四山（0°=北=子から時計回りに15°刻み）。IsMain は八方位の中心にあたる山。</summary>
    public static readonly IReadOnlyList<(string Shi, double Azimuth, bool IsMain)> TwentyFourMountains =
    [
        ("子", 0,   true),   ("癸", 15,  false),  ("丑", 30,  false),
        ("艮", 45,  true),   ("寅", 60,  false),  ("甲", 75,  false),
        ("卯", 90,  true),   ("乙", 105, false),  ("辰", 120, false),
        ("巽", 135, true),   ("巳", 150, false),  ("丙", 165, false),
        ("午", 180, true),   ("丁", 195, false),  ("未", 210, false),
        ("坤", 225, true),   ("申", 240, false),  ("庚", 255, false),
        ("酉", 270, true),   ("辛", 285, false),  ("戌", 300, false),
        ("乾", 315, true),   ("亥", 330, false),  ("壬", 345, false),
    ];
}
