/*
 * Defines the result record for a mail-reading PDF, the chapter on/off layout, its storage as
 * indented JSON, and the default chapter catalog. Load returns null both when no file exists and
 * when reading or parsing fails. CreateDefault builds settings with every catalog key enabled, in
 * catalog order. That is the same shape Save writes and Load reads back.
 */
namespace KyuseiPro.Application.Operations;

/// <summary>鑑定メール読み物PDFの出力結果。</summary>
public sealed record MailReadingPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int CharCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>章/セクション単位の表示ON/OFF設定。</summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>PDF最終組版レイアウトの全体設定。</summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting> StandardChapters,
    IReadOnlyList<ReportChapterSetting> LifetimeChapters,
    string? CustomChapterTitle,
    string? CustomChapterBody);

/// <summary>レイアウト設定の保存/読み込みの差し替え境界。</summary>
public interface IReportLayoutStore
{
    /// <summary>
    /// Returns null rather than throwing when there is nothing usable to load.
    /// </summary>
    ReportLayoutSettings? Load();
    void Save(ReportLayoutSettings settings);
}

/// <summary>JSONファイルに保存するレイアウトストア。</summary>
public sealed class JsonReportLayoutStore : IReportLayoutStore
{
    private readonly string _path;

    public JsonReportLayoutStore(string path) => _path = path;

    public ReportLayoutSettings? Load()
    {
        try
        {
            // A missing file returns null before any read. Any exception from reading or
            // deserializing is caught below and also gives null, so a corrupt file looks the same
            // as an absent one.
            if (!File.Exists(_path)) return null;
            var json = File.ReadAllText(_path);
            // Web defaults use camelCase names and case-insensitive matching, so a stored
            // "standardChapters" property maps to StandardChapters.
            return System.Text.Json.JsonSerializer.Deserialize<ReportLayoutSettings>(json, Options);
        }
        catch
        {
            return null;
        }
    }

    public void Save(ReportLayoutSettings settings)
    {
        // Creates the parent folder first so that the first save into a new folder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = System.Text.Json.JsonSerializer.Serialize(settings, Options);
        // Replaces the whole file each time; no earlier contents are merged.
        File.WriteAllText(_path, json);
    }

    /// <summary>
    /// One shared options instance serves both directions. WriteIndented keeps the saved file
    /// readable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}

/// <summary>章の表示情報（メニュー表示用）。<see cref="ReportChapterSetting.Key"/>と一致。</summary>
public sealed record ReportChapterInfo(string Key, string DisplayName, string Description);

/// <summary>章メタデータとレイアウト既定値のカタログ。並びはPDFの構成順と揃える。</summary>
public static class ReportLayoutCatalog
{
    /// <summary>
    /// Every catalog chapter starts enabled. The custom chapter title and body start as empty
    /// strings, not null.
    /// </summary>
    public static ReportLayoutSettings CreateDefault() => new(
        StandardChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
        LifetimeChapters.Select(c => new ReportChapterSetting(c.Key, true)).ToList(),
        CustomChapterTitle: "",
        CustomChapterBody: "");

    /// <summary>
    /// The order here sets the PDF chapter order. Each Key must match a ReportChapterSetting.Key
    /// for its toggle to apply.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> StandardChapters { get; } =
    [
        // ── 基礎 ──
        new("basic-info", "基本情報と計算条件", "鑑定に使用した情報と、計算の前提"),
        new("sanmei-keisha", "基本三星と傾斜", "本命星・月命星・日命星と傾斜宮"),
        new("domain-reading", "領域リーディング",
            "8方位＋中宮を仕事・家庭・健康・金運・対人・学びの6領域へ再グルーピングし、本命星との五行関係を添えて掲載"),
        new("chart", "年盤・月盤の方位盤", "後天定位を基準とした方位盤"),
        new("fortune-graph", "年運・月運の流れ", "同会法による運気スコアの推移"),
        // ── 流れと解説 ──
        new("life-cycle-chart", "人生運気サイクル図", "0〜100歳を通して見る、本命星の同会9年周期の運気の流れ（独自の可視化）"),
        new("narrative", "鑑定本文", "本命星・月命星・傾斜が物語る、性質と運気のすべて"),
        // ── 方位 ──
        new("kippou-kyouhoui", "吉方位・凶方位", "最大吉方・吉方と五黄殺・暗剣殺などの凶方位"),
        // ── 解説文庫（便覧） ──
        new("doukai-full-guide", "同会完全ガイド", "同会9パターンそれぞれの1年の流れと過ごし方"),
        new("satsu-full-guide", "凶方位完全ガイド", "五黄殺・暗剣殺・歳破など凶方位11種の意味と心得"),
    ];

    /// <summary>
    /// Repeats the ten standard chapters with the same keys and order, then appends six
    /// lifetime-only chapters, for sixteen entries in all.
    /// </summary>
    public static IReadOnlyList<ReportChapterInfo> LifetimeChapters { get; } =
    [
        new("basic-info", "基本情報と計算条件", "鑑定に使用した情報と、計算の前提"),
        new("sanmei-keisha", "基本三星と傾斜", "本命星・月命星・日命星と傾斜宮"),
        new("domain-reading", "領域リーディング",
            "8方位＋中宮を仕事・家庭・健康・金運・対人・学びの6領域へ再グルーピングし、本命星との五行関係を添えて掲載"),
        new("chart", "年盤・月盤の方位盤", "後天定位を基準とした方位盤"),
        new("fortune-graph", "年運・月運の流れ", "同会法による運気スコアの推移"),
        new("life-cycle-chart", "人生運気サイクル図", "0〜100歳を通して見る、本命星の同会9年周期の運気の流れ（独自の可視化）"),
        new("narrative", "鑑定本文", "本命星・月命星・傾斜が物語る、性質と運気のすべて"),
        new("kippou-kyouhoui", "吉方位・凶方位", "最大吉方・吉方と五黄殺・暗剣殺などの凶方位"),
        new("doukai-full-guide", "同会完全ガイド", "同会9パターンそれぞれの1年の流れと過ごし方"),
        new("satsu-full-guide", "凶方位完全ガイド", "五黄殺・暗剣殺・歳破など凶方位11種の意味と心得"),
        new("lifetime-overview", "一生の見取り図", "本命星・月命星・傾斜・最大吉方の生涯サマリー"),
        new("doukai-guide", "9年サイクルの読み方", "同会9パターン（充電〜明暗）の解説と八方塞がりの心得"),
        new("age-blocks", "年齢期ブロック（0〜100歳）", "10歳ごとの年齢期×11ブロック。各年の年盤・同会・凶方位の年表とまとめ読み"),
        new("keisha-lifetime-theme", "傾斜と生涯テーマ", "傾斜宮が示す、生涯を通じた内面のテーマ"),
        new("kippou-lifetime-guide", "吉方位の生涯活用指針", "最大吉方・吉方の生涯にわたる活かし方と祐気取り・お水取り・引っ越しの実践法"),
        new("premium-deep-dive", "プレミアム解説文庫（深読み）", "本命星・同会・年齢期・傾斜の深読み解説（解説文庫）"),
    ];
}
