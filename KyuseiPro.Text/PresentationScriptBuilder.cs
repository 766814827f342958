/*
 * Turns a reading into the timed script of a consultation course. Each 【…】 section with a body
 * becomes one chapter, and the course minutes are shared out in proportion to the body lengths
 * (largest remainders first), every chapter getting at least one minute, so the chapters run back
 * to back from minute 0 to the end of the course. With more sections than minutes the total runs
 * over by the one-minute floors.
 */
using KyuseiPro.Application.Readings;

namespace KyuseiPro.Text;

/// <summary>台本の1章：見出し・本文と、コース内の開始分と持ち時間（分）。</summary>
public sealed record ScriptChapter(int No, string Heading, string Body, int StartMinute, int Minutes);

public static class PresentationScriptBuilder
{
    public static IReadOnlyList<int> AvailableCourseMinutes { get; } = [30, 60, 90];

    public static IReadOnlyList<ScriptChapter> Build(string readingText, int courseMinutes)
    {
        var sections = ReadingTextSections.Split(readingText)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body))
            .ToList();
        if (sections.Count == 0)
        {
            return [];
        }

        var total = Math.Max(courseMinutes, sections.Count);
        var spare = total - sections.Count;
        var weights = sections.Select(s => (double)s.Body.Length).ToList();
        var sum = weights.Sum();
        var shares = weights.Select(w => spare * w / sum).ToList();
        var minutes = shares.Select(s => 1 + (int)Math.Floor(s)).ToList();
        var left = total - minutes.Sum();
        foreach (var i in Enumerable.Range(0, sections.Count).OrderByDescending(i => shares[i] - Math.Floor(shares[i])).Take(left))
        {
            minutes[i]++;
        }

        var chapters = new List<ScriptChapter>(sections.Count);
        var start = 0;
        for (var i = 0; i < sections.Count; i++)
        {
            chapters.Add(new ScriptChapter(i + 1, sections[i].Heading, sections[i].Body, start, minutes[i]));
            start += minutes[i];
        }

        return chapters;
    }
}
