/*
 * Checks the clock rules in Schedule, the task XML that ScheduledTaskXml builds, and how
 * UpdateStateFile reads values of the wrong type. Expected times are built as local wall-clock
 * times and turned into Unix seconds where IsDue wants the last-run and creation times. Each IsDue
 * case is decided by comparing the most recent occurrence with the last run and with the moment
 * the rule was created.
 */
using System.Xml.Linq;
using Lookback.Api;
using Xunit;

namespace Lookback.Tests.Api;

public sealed class ScheduleTests
{
    /// <summary>
    /// Uses the local zone's offset at that wall-clock time, so expected values follow whatever
    /// zone the tests run in, daylight saving included.
    /// </summary>
    private static DateTimeOffset Local(int y, int m, int d, int h, int min = 0)
    {
        var t = new DateTime(y, m, d, h, min, 0);
        return new DateTimeOffset(t, TimeZoneInfo.Local.GetUtcOffset(t));
    }

    private static long Unix(DateTimeOffset t) => t.ToUnixTimeSeconds();

    [Fact]
    public void Daily_fires_once_per_day_after_its_hour_and_not_before_the_rule_existed()
    {
        // The rule exists from 13 March at 10:00, so the first occurrence it can fire for is 14
        // March at 02:00.
        var created = Unix(Local(2026, 3, 13, 10));
        // With no run yet (null), 01:59 is still one minute before the day's hour, so nothing is
        // due.
        Assert.False(Schedule.IsDue("diario", 2, 0, null, created, Local(2026, 3, 14, 1, 59)));
        Assert.True(Schedule.IsDue("diario", 2, 0, null, created, Local(2026, 3, 14, 2)));
        // A run at 02:01 already covers that day's 02:00 occurrence, so the rule stays not due
        // until 23:00 and beyond.
        Assert.False(Schedule.IsDue("diario", 2, 0, Unix(Local(2026, 3, 14, 2, 1)), created, Local(2026, 3, 14, 23)));
        // An instant that is exactly an occurrence is not its own next occurrence, so the answer
        // moves on a day.
        Assert.Equal(Local(2026, 3, 15, 2), Schedule.NextOccurrence("diario", 2, 0, Local(2026, 3, 14, 2)));
    }

    [Fact]
    public void Weekly_and_monthly_fire_on_their_day()
    {
        // 2026-03-14 is a Saturday; day 1 is Monday.
        var created = Unix(Local(2026, 3, 1, 0));
        // The last Monday at 03:00 before Saturday 14 March is 9 March; the run on the 8th came
        // before it, so the rule is due.
        Assert.True(Schedule.IsDue("semanal", 3, 1, Unix(Local(2026, 3, 8, 12)), created, Local(2026, 3, 14, 12)));
        // A run on 9 March at 04:00 comes after that Monday's 03:00, so the rule is not due on the
        // 14th.
        Assert.False(Schedule.IsDue("semanal", 3, 1, Unix(Local(2026, 3, 9, 4)), created, Local(2026, 3, 14, 12)));
        Assert.Equal(Local(2026, 3, 16, 3), Schedule.NextOccurrence("semanal", 3, 1, Local(2026, 3, 14, 12)));
        // Day 31 falls on the last day of a shorter month.
        Assert.Equal(Local(2026, 2, 28, 3), Schedule.NextOccurrence("mensal", 3, 31, Local(2026, 2, 10, 12)));
        // The last run was 31 January; on 28 February at 03:00 the clamped day-31 occurrence has
        // arrived, so the rule is due.
        Assert.True(Schedule.IsDue("mensal", 3, 31, Unix(Local(2026, 1, 31, 4)), created, Local(2026, 2, 28, 3)));
        // Exactly on 5 March at 03:00, the next monthly occurrence is a month later.
        Assert.Equal(Local(2026, 4, 5, 3), Schedule.NextOccurrence("mensal", 3, 5, Local(2026, 3, 5, 3)));
    }

    [Fact]
    public void Manual_and_after_archive_never_fire_by_the_clock()
    {
        // Hour 2 and day 1 would be valid for a timed kind, so a false or null result here comes
        // from the kind alone.
        foreach (var kind in new[] { "manual", "afterArchive" })
        {
            Assert.False(Schedule.IsDue(kind, 2, 1, null, 0, Local(2026, 3, 14, 12)));
            Assert.Null(Schedule.NextOccurrence(kind, 2, 1, Local(2026, 3, 14, 12)));
        }
        // Validate returns null when the values are acceptable and a message otherwise; allowNone
        // decides whether afterArchive is accepted.
        Assert.Null(Schedule.Validate("afterArchive", 3, 0, allowNone: true));
        Assert.NotNull(Schedule.Validate("afterArchive", 3, 0, allowNone: false));
        Assert.Equal("O dia da semana tem de estar entre 0 (domingo) e 6 (sábado).", Schedule.Validate("semanal", 3, 7, false));
        Assert.Equal("O dia do mês tem de estar entre 1 e 31.", Schedule.Validate("mensal", 3, 0, false));
    }

    [Fact]
    public void Scheduled_task_xml_reads_back_as_the_task_service_parses_it()
    {
        // Task Scheduler XML puts every element in this namespace, so lookups must include it.
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Quotes, a backslash, an ampersand and angle brackets test that the arguments are escaped
        // and read back unchanged after parsing.
        var args = "--run-due --home \"C:\\Dados & <Cópias>\"";
        var doc = XDocument.Parse(ScheduledTaskXml.Build("EMPRESA\\ana", @"C:\Program Files\Lookback\Lookback.exe", args));
        var exec = doc.Descendants(ns + "Exec").Single();
        Assert.Equal(@"C:\Program Files\Lookback\Lookback.exe", exec.Element(ns + "Command")!.Value);
        Assert.Equal(args, exec.Element(ns + "Arguments")!.Value);
        Assert.Equal("EMPRESA\\ana", doc.Descendants(ns + "UserId").Single().Value);
        // These check fixed task settings: an interactive logon, IgnoreNew for overlapping runs,
        // and a one-hour ISO 8601 interval.
        Assert.Equal("InteractiveToken", doc.Descendants(ns + "LogonType").Single().Value);
        Assert.Equal("IgnoreNew", doc.Descendants(ns + "MultipleInstancesPolicy").Single().Value);
        Assert.Equal("PT1H", doc.Descendants(ns + "Interval").Single().Value);
    }

    [Fact]
    public void Update_state_with_values_of_the_wrong_kind_reads_as_empty()
    {
        var path = ApiServer.Temp("estado") + ".json";
        // canal is a number and feed is an array, so neither has the type the reader expects.
        File.WriteAllText(path, """{"canal": 5, "feed": ["https://x.example/"]}""");
        var state = new UpdateStateFile(path);
        // Both values fall back to defaults: the channel "estavel" and no feed.
        Assert.Equal(("estavel", (Uri?)null), (state.Channel, state.Feed));
        // A duplicated key also gives the default channel, even though both values are strings.
        File.WriteAllText(path, """{"canal": "teste", "canal": "teste"}""");
        Assert.Equal("estavel", state.Channel);
        File.Delete(path);
    }
}
