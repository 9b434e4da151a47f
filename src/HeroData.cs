/// <summary>
/// A character's data, referenced by HeroCollectionInfo.
/// </summary>
public class HeroData
{
}
