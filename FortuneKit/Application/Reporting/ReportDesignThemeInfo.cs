/*
 * One choice in the report design picker: the theme id a report request carries and its label.
 */
namespace FortuneKit.Application.Reporting;

public sealed record ReportDesignThemeInfo(string Id, string DisplayName);
