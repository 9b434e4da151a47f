// Replacement for the outside DebugConsole script, which can't be had: it writes through UnityEngine.Debug.
using UnityEngine;

public class DebugConsole
{
    public static void Log(string message)
    {
        Debug.Log(message);
    }

    public static void LogWarning(string message)
    {
        Debug.LogWarning(message);
    }

    public static void LogError(string message)
    {
        Debug.LogError(message);
    }
}
