/*
 * Carries a month's start date, the reference chart's Honmei and Getsumei names, and its lucky
 * directions.
 */
namespace KyuseiPro.Text;

public sealed record SnsMonthlyKippouCard(
    DateOnly MonthStart,
    string HonmeiName,
    string GetsumeiName,
    IReadOnlyList<string> KippouDirections);
