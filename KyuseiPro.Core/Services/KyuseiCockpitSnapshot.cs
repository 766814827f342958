using KyuseiPro.Core.Domain;

namespace KyuseiPro.Core.Services;

/// <summary>
/// コックピットが返す最小データの形。当年・当月・当日の状態だけを持つ。
/// </summary>
/// <param name="ThisYear">指定した基準日が属する節入り年度の年運。</param>
/// <param name="ThisMonth">指定した基準日の時点で「今月」の月運（<c>BuildMonthlyFortunes(年度)</c>のうち<c>SetsuStart ≤ 基準日</c>の最大）。</param>
/// <param name="Today">指定した基準日の日運（<c>BuildDailyFortunes(属する月)</c>のうち<c>Date == 基準日</c>）。</param>
/// <param name="Age">基準日の年と生年の差による簡易の年齢（下限0）。</param>
public sealed record KyuseiCockpitSnapshot(
    AnnualFortuneRow ThisYear,
    MonthlyFortuneRow ThisMonth,
    DailyFortuneRow Today,
    int Age);
