using System.Collections.Generic;

/// <summary>
/// Keeps the game's managed singletons.
/// </summary>
public static class SingletonManager
{
    private static List<IManagedSingleton> s_singletons = new List<IManagedSingleton>();

    public static void RegisterSingleton(IManagedSingleton singleton)
    {
        s_singletons.Add(singleton);
    }
}
