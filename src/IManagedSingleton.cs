/// <summary>
/// A singleton that SingletonManager keeps; Shutdown lets it go.
/// </summary>
public interface IManagedSingleton
{
    void Shutdown();
}
