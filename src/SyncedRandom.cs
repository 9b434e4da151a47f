/// <summary>
/// One seeded generator that all callers share, so the same seed gives the same sequence everywhere.
/// </summary>
public static class SyncedRandom
{
    private const int c_seed = 12345;
    private static System.Random s_random = new System.Random(c_seed);

    /// <summary>From min up to but not including max.</summary>
    public static int Range(int min, int max)
    {
        return s_random.Next(min, max);
    }
}
