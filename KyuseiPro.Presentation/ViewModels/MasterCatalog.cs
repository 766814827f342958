/*
 * Builds the reference content for the school and master screen. It has three parts: a row table
 * assembled on demand from the star tables plus fixed unlucky-direction and five-element entries,
 * a term glossary, and keyword sets paired with help answers. Glossary and Faq are created once
 * when the type initialises and are shared by all readers. BuildMasterRows makes a new list on
 * every call, so no call order is needed.
 */
using KyuseiPro.Core.Domain;
using KyuseiPro.Core.Services;

namespace KyuseiPro.Presentation.ViewModels;

/// <summary>流派・マスタ画面に表示する参照データを組み立てます。</summary>
public static class MasterCatalog
{
    /// <summary>
    /// Rows come out in a fixed order: one per star in KyuseiStarTables.All order, then the eleven
    /// 殺 entries, then the two 五行 relations. The first argument is the grouping label shared by
    /// each block, and each call returns a separate list.
    /// </summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows()
    {
        var rows = new List<MasterRow>();
        // The detail column joins the element label from ChartPresenter.GogyoLabel and the
        // fixed-direction name with 「・」. The star's Keywords pass through unchanged as the last
        // column.
        foreach (var star in KyuseiStarTables.All)
            rows.Add(new MasterRow("九星", star.Name, $"{ChartPresenter.GogyoLabel(star.Element)}・{KyuseiStarTables.DirectionName(star.FixedDirection)}", star.Keywords));
        // sats and satsDesc are parallel arrays matched by index, so sats[5] 本命殺 pairs with
        // satsDesc[5] 個人・本命星と同じ星の方位. Adding a name without a description at the same index makes
        // the loop below read past the end of satsDesc.
        var sats = new[] { "五黄殺", "暗剣殺", "歳破", "月破", "日破", "本命殺", "本命的殺", "月命殺", "月命的殺", "定位対冲", "小児殺" };
        var satsDesc = new[] { "万人共通・最大の凶方位", "万人共通・五黄殺の対冲", "万人共通・年盤", "万人共通・月盤", "万人共通・日盤", "個人・本命星と同じ星の方位", "個人・本命殺の対冲", "個人・月命星と同じ星の方位", "個人・月命殺の対冲", "流派オプション・後天定位の対冲", "満12歳以下・月盤に適用" };
        // The loop bound comes from sats only, and the fourth column is left empty for these rows.
        for (var i = 0; i < sats.Length; i++) rows.Add(new MasterRow("殺（凶方位）", sats[i], satsDesc[i], ""));
        // The 相生 chain ends on 木 again to show a closed cycle. Each 相剋 pair skips one step of that
        // cycle: 木→土 skips 火, and 金→木 skips 水.
        rows.Add(new MasterRow("五行", "相生", "木→火→土→金→水→木", "生じる関係"));
        rows.Add(new MasterRow("五行", "相剋", "木→土、土→水、水→火、火→金、金→木", "抑える関係"));
        return rows;
    }

    /// <summary>
    /// Term and definition pairs, kept in the listed order, so display order follows source order.
    /// Some terms, such as 五黄殺 and 相生, also appear in BuildMasterRows with shorter text.
    /// </summary>
    public static readonly IReadOnlyList<GlossaryEntry> Glossary =
    [
        new("九星気学", "生年月日から本命星・月命星を割り出し、九星が9つの方位を年月日ごとに巡る「盤」を使って運勢・方位の吉凶を読む占術。方位学（引越し・旅行の吉凶）と相性判断の両方に使われる"),
        new("本命星", "生まれた年（立春切り）で決まる、その人の中心となる九星。九星気学の鑑定の土台"),
        new("月命星", "生まれた月（節入り切り）で決まる九星。本命星の内面・潜在的な性格を表す"),
        new("日命星", "生まれた日の日家九星。日盤の中宮に入る星で、その日の運気の基調を表す"),
        new("時命星", "生まれた時刻（十二刻）の時家九星。出生時刻が分かるときのみ算出できる"),
        new("九星", "一白水星・二黒土星・三碧木星・四緑木星・五黄土星・六白金星・七赤金星・八白土星・九紫火星の9つの星"),
        new("後天定位", "九星が本来属する方位（一白=北、二黒=南西、三碧=東、四緑=南東、五黄=中央、六白=北西、七赤=西、八白=北東、九紫=南）"),
        new("盤（九星盤）", "3×3の方位図に、その年・月・日・時の九星を配したもの。年盤・月盤・日盤・時盤がある"),
        new("中宮", "盤の中央のマス。その年・月・日・時を代表する星（中宮星）が入る"),
        new("回座", "ある星が、その年・月・日の巡りで特定の方位（宮）に入ること"),
        new("傾斜法", "本命星と月命星の組合せから「傾斜宮」を求め、生まれ持った気質・潜在的な性格傾向を読む技法"),
        new("傾斜宮", "本命星と月命星が同じとき「中宮傾斜」、異なるときは9宮のいずれかに定まる、内面の性格を表す宮"),
        new("同会法", "年盤・月盤・日盤で本命星が回座する宮（同会宮）から、その年・月・日の運勢の巡り（フェーズ）を読む技法"),
        new("八方塞がり", "本命星が中宮に回座し、盤のどの方位を取っても吉方が無いとされる年（または月）。新しいことを始めるより現状維持・準備が良いとされる期間"),
        new("吉方位", "その人の本命星（または月命星）と五行が調和し、殺（凶方位）の無い方位。引越しや旅行に良いとされる方位"),
        new("最大吉方", "本命星・月命星の両方にとって共通の吉星が回る、最も効果が大きいとされる吉方位"),
        new("祐気取り", "吉方位へ意識的に出向き、その方位の気を取り入れる開運行動。日帰り・宿泊などで行う"),
        new("お水取り", "吉方位で湧き水や名水を汲んで持ち帰り、飲用や生活に取り入れる祐気取りの一種"),
        new("引越しナビ", "引越し（方位取り）の候補時期を、日単位ではなく月単位で検索する看板機能。年盤・月盤の両方に凶殺が無く吉方の星が回る「年月×方位」を一覧できる"),
        new("五黄殺", "五黄土星が回座する方位。万人共通の最大の凶方位とされ、あらゆる運気を破壊する力が強いとされる"),
        new("暗剣殺", "五黄殺の反対側（対冲）の方位。目に見えない形で悪影響が及ぶとされる凶方位"),
        new("歳破", "その年の干支（十二支）と正反対の方位。年単位の万人共通の凶方位"),
        new("月破", "その月の干支と正反対の方位。月単位の万人共通の凶方位"),
        new("日破", "その日の干支と正反対の方位。日単位の万人共通の凶方位"),
        new("本命殺", "本命星と同じ星が回座する方位。個人にとっての凶方位（自分の星が乱れるとされる）"),
        new("本命的殺", "本命殺の反対側（対冲）の方位。本命殺に準じる個人の凶方位"),
        new("月命殺", "月命星と同じ星が回座する方位。個人の凶方位（内面・体調面への影響とされる）"),
        new("月命的殺", "月命殺の反対側（対冲）の方位。月命殺に準じる個人の凶方位"),
        new("定位対冲", "後天定位と正反対の位置に星が入ること。流派により凶方位として扱うかどうかが分かれる（本ソフトの既定は参考扱い）"),
        new("小児殺", "満12歳以下の子供にのみ適用される凶方位。生まれ年の十二支から6種の星が繰り返し割り当てられる"),
        new("陽遁・陰遁", "日家九星が1から9へ進むか（陽遁）、9から1へ進むか（陰遁）を示す暦の区分。冬至〜夏至は陽遁、夏至〜冬至は陰遁が基本"),
        new("節入り", "二十四節気の各節気が始まる正確な瞬間。九星気学では月の切り替わりの基準になる"),
        new("立春", "二十四節気の最初の節気。九星気学・四柱推命では「年」の切り替わりの基準になる（正月一日ではない）"),
        new("五行", "水・木・火・土・金の5要素。九星はそれぞれ五行に属し、五行の生剋関係から相性や吉凶を読む"),
        new("相生", "五行が互いを生み育てる関係（木は火を、火は土を、土は金を、金は水を、水は木を生む）"),
        new("相剋", "五行が互いを抑える関係（木は土を、土は水を、水は火を、火は金を、金は木を剋す）"),
        new("生気・退気・比和・殺気・死気", "相性・吉方判定で使う五行関係の5区分。生気＝相手から良い影響を受ける、退気＝自分が尽くす、比和＝同質で共鳴、殺気＝相手から抑圧、死気＝自分が消耗しやすい"),
    ];

    /// <summary>
    /// Each entry pairs a keyword array with one answer string, in listed order. A keyword can
    /// contain another from the same entry, as 保存先 contains 保存. In the backup answer, \\ is a C#
    /// escape that yields a single backslash in the path.
    /// </summary>
    public static readonly IReadOnlyList<(string[] Keywords, string Answer)> Faq =
    [
        (new[]{ "鑑定", "手順", "やり方", "始め", "入力", "実行", "生年月日", "性別" },
         "鑑定の手順: 左メニュー「鑑定実行」で氏名・生年月日・性別・鑑定テーマを入力し、「この内容で鑑定実行」を押します。出生時刻が分かれば時命星（時盤）も表示できますが、必須ではありません。"),
        (new[]{ "盤", "方位", "見方", "殺", "吉方", "五黄", "暗剣" },
         "方位盤の見方: 「方位盤」画面で年盤・月盤・日盤・時盤を切り替えて確認できます。中宮の星がその期間を代表し、殺（五黄殺・暗剣殺など）はグレーの網掛け、吉方は◎で示します。"),
        (new[]{ "運勢", "年運", "月運", "日運", "グラフ", "運気" },
         "運勢の確認: 「運勢」画面で年運（9年）・月運（12ヶ月）・日運をグラフと表で確認できます。本命星が回座する宮（同会宮）から運気のフェーズを読みます。"),
        (new[]{ "祐気取り", "吉方位カレンダー", "択日", "水取り" },
         "祐気取り（吉方位カレンダー）: 「予約・売上」画面の「祐気取りナビ」タブで期間と方位を指定すると、年月日3盤とも凶の無い吉日・吉方位の候補を検索できます。"),
        (new[]{ "相性", "グループ", "家族", "二人" },
         "相性鑑定: ご本人＝鑑定入力、相手を顧客から選び「相性鑑定」を押すと、本命同士・月命同士の関係性とテーマ別スコアを表示します。「グループ相性」タブで複数名の総当たりも見られます。"),
        (new[]{ "PDF", "保存先", "保存", "出力", "鑑定書", "印刷", "フォルダ", "場所" },
         "PDF鑑定書: 左メニュー「PDF出力」で標準版/要約版/方位鑑定書/相性を作成します。「作成のたびに保存先を選ぶ」のチェックを外すと既定フォルダへ直接保存されます。"),
        (new[]{ "AI", "仕上げ", "自然", "文章" },
         "AI文章仕上げ: 「鑑定文」画面の「AI文章仕上げ」で、鑑定文をより自然な日本語へ整えられます。処理はこのPC内で完結し、外部送信はありません。"),
        (new[]{ "流派", "ユーザー定義", "計算", "設定", "境界", "節入り", "立春" },
         "流派の変更: 左下「使用流派」で切り替えます。「流派・マスタ」画面で『ユーザー定義』流派の各項目（年境界・月境界・吉方選定・定位対冲など）を選んで保存できます。"),
        (new[]{ "バックアップ", "復元" },
         "バックアップ: 「設定」→「バックアップ作成」で顧客データを暗号化して書き出します。保存先はドキュメント\\KyuseiPro\\Backups です。"),
        (new[]{ "顧客", "登録", "予約", "売上" },
         "顧客・予約・売上: 「顧客管理」で顧客を登録、「予約・売上」で予約・売上・祐気取りナビを管理できます。"),
        (new[]{ "ライセンス", "認証", "製品版", "認証キー", "体験版" },
         "ライセンス認証: 購入時にお渡しするライセンスキーを「手動認証」画面に貼り付けて「認証を実行」すると製品版になります。インターネット接続は不要です。"),
    ];
}
