namespace Lookback.Api;

/// <summary>
/// Horários de regras e destinos de cópia, como a configuração os guarda: <c>manual</c>, <c>diario</c>,
/// <c>semanal</c> (RunDay = dia da semana, 0 = domingo) ou <c>mensal</c> (RunDay = dia do mês), à hora local
/// RunHour. Os destinos podem ainda ser <c>afterArchive</c>, que não tem relógio: corre no fim de cada arquivo.
/// </summary>
internal static class Schedule
{
    /// <summary>Os horários conhecidos; o primeiro (manual) nunca dispara sozinho.</summary>
    public static readonly string[] Kinds = ["manual", "diario", "semanal", "mensal"];

    /// <summary>O problema do horário, em texto para o utilizador, ou null se estiver bem.</summary>
    /// <param name="allowNone">Aceita também <c>afterArchive</c>, o horário sem relógio dos destinos.</param>
    public static string? Validate(string schedule, int runHour, int runDay, bool allowNone)
    {
        if (allowNone && schedule == "afterArchive") return null;
        if (Array.IndexOf(Kinds, schedule) < 0)
            return allowNone
                ? "O horário tem de ser manual, diario, semanal, mensal ou afterArchive."
                : "O horário tem de ser manual, diario, semanal ou mensal.";
        // Hour and day only matter for the kinds that fire by the clock.
        if (schedule == "manual") return null;
        if (runHour is < 0 or > 23) return "A hora tem de estar entre 0 e 23.";
        if (schedule == "semanal" && runDay is < 0 or > 6)
            return "O dia da semana tem de estar entre 0 (domingo) e 6 (sábado).";
        if (schedule == "mensal" && runDay is < 1 or > 31)
            return "O dia do mês tem de estar entre 1 e 31.";
        return null;
    }

    /// <summary>A próxima vez que o horário dispara depois de <paramref name="now"/>; null se não dispara sozinho.</summary>
    public static DateTimeOffset? NextOccurrence(string schedule, int runHour, int runDay, DateTimeOffset now)
    {
        if (!Fires(schedule)) return null;
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime;
        var at = Candidate(schedule, runHour, runDay, local, 0);
        // The candidate of the current day, week or month may already have passed; then it is the
        // next period's one.
        return At(at > local ? at : Candidate(schedule, runHour, runDay, local, 1));
    }

    /// <summary>
    /// Vencido: a última vez que o horário disparou até <paramref name="now"/> é posterior à última execução
    /// (ou, sem nenhuma, à criação — que mudar o horário também reinicia). Horas em segundos Unix.
    /// </summary>
    public static bool IsDue(string schedule, int runHour, int runDay, long? lastRunAt, long createdAt, DateTimeOffset now)
    {
        if (!Fires(schedule)) return false;
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime;
        var at = Candidate(schedule, runHour, runDay, local, 0);
        if (at > local) at = Candidate(schedule, runHour, runDay, local, -1);
        return At(at).ToUnixTimeSeconds() > (lastRunAt ?? createdAt);
    }

    private static bool Fires(string schedule) => Array.IndexOf(Kinds, schedule) > 0;

    /// <summary>
    /// The firing time in the period holding <paramref name="local"/>, moved by <paramref name="shift"/>
    /// periods (days, weeks or months). A monthly day past the month's end fires on its last day.
    /// </summary>
    private static DateTime Candidate(string schedule, int runHour, int runDay, DateTime local, int shift)
    {
        var hour = Math.Clamp(runHour, 0, 23);
        var day = local.Date;
        switch (schedule)
        {
            case "diario":
                return day.AddDays(shift).AddHours(hour);
            case "semanal":
                var back = ((int)day.DayOfWeek - Math.Clamp(runDay, 0, 6) + 7) % 7;
                return day.AddDays(-back + 7 * shift).AddHours(hour);
            default:
                var month = new DateTime(day.Year, day.Month, 1).AddMonths(shift);
                var dom = Math.Min(Math.Clamp(runDay, 1, 31), DateTime.DaysInMonth(month.Year, month.Month));
                return month.AddDays(dom - 1).AddHours(hour);
        }
    }

    private static DateTimeOffset At(DateTime local) =>
        new(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(local));
}
