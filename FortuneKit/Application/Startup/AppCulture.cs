/*
 * Calendar arithmetic and date formatting assume the Gregorian calendar. A user culture set to
 * another calendar (for example ja-JP with the Japanese era calendar) would format 2026 as 令和8 and
 * parse typed years against eras, so the process culture is switched to the same culture with its
 * Gregorian calendar before any window or calculation exists.
 */
using System.Globalization;

namespace FortuneKit.Application.Startup;

public static class AppCulture
{
    public static void EnsureGregorianCalendar()
    {
        var culture = Gregorian(CultureInfo.CurrentCulture);
        var uiCulture = Gregorian(CultureInfo.CurrentUICulture);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    private static CultureInfo Gregorian(CultureInfo culture)
    {
        if (culture.DateTimeFormat.Calendar is GregorianCalendar)
            return culture;

        // The culture's own Gregorian variant keeps its month and day names; a culture without
        // one falls back to the invariant culture, which is always Gregorian.
        var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>()
            .OrderBy(c => c.CalendarType == GregorianCalendarTypes.Localized ? 0 : 1)
            .FirstOrDefault();
        if (gregorian is null)
            return CultureInfo.InvariantCulture;

        var copy = (CultureInfo)culture.Clone();
        copy.DateTimeFormat.Calendar = gregorian;
        return copy;
    }
}
