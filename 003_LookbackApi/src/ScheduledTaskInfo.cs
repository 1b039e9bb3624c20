namespace Lookback.Api;

/// <summary>Uma tarefa agendada, à vista da interface.</summary>
public sealed record ScheduledTaskInfo(bool Enabled, string Command, string Arguments, DateTimeOffset? LastRunAt, DateTimeOffset? NextRunAt);
