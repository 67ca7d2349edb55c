/*
 * Declares enums for a bridge queue's state and an event's severity level.
 */
namespace ZaldaLor.Analyzer.Core.Models;

public enum BridgeQueueState
{
    Empty,
    Pending,
    Retrying
}

public enum BridgeEventLevel
{
    Information,
    Warning,
    Error
}
