namespace Lookback.Updates;

/// <summary>An expected failure of an update, with a message to show the user as it is.</summary>
public sealed class UpdateException(string message) : Exception(message);
