using System.Collections;
using UnityEngine;

/// <summary>
/// The game's strings, read from the "Language" text asset in Resources: a JSON object of key and text.
/// </summary>
public static class IdolLanguage
{
    private static Hashtable s_strings;

    public static string Get(string key)
    {
        if (s_strings == null)
        {
            TextAsset asset = Resources.Load("Language") as TextAsset;
            s_strings = MiniJSON.jsonDecode(asset.text) as Hashtable;
        }
        return s_strings[key] as string;
    }
}
