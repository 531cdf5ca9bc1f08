/*
 * Filters messages through a single static threshold before passing them to Unity's Debug log.
 */
using UnityEngine;

public class GPCLogs
{
    public enum LogLevel
    {
        NONE = 0,
        ALL_EVENTS = 1,
        SOME_EVENTS = 2,
        FEW_EVENTS = 3
    };

    private static LogLevel levelToDisplay = LogLevel.SOME_EVENTS;

    public static void SetLevel(LogLevel newLevel)
    {
        levelToDisplay = newLevel;
    }

    internal static void Log(string log, LogLevel eventLevel)
    {
        if (levelToDisplay == LogLevel.NONE)
        {
            return;
        }

        // A message passes when its level is at least the threshold: with the default SOME_EVENTS
        // (2), ALL_EVENTS (1) messages are dropped.
        if (eventLevel < levelToDisplay)
        {
            return;
        }

        Debug.Log(log);
    }

    internal static void LogWarning(string log)
    {
        // Warnings appear only at SOME_EVENTS or FEW_EVENTS.
        if (levelToDisplay < LogLevel.SOME_EVENTS)
        {
            return;
        }

        Debug.LogWarning(log);
    }

    internal static void LogError(string log)
    {
        if (levelToDisplay == LogLevel.NONE)
        {
            return;
        }

        Debug.LogError(log);
    }

}
