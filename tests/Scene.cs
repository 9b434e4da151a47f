using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

// The scripts keep static state, as Unity scripts do: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the host's part for the tests: a new scene over new persistent, Resources and server folders.
/// </summary>
static class Scene
{
    public static string Persistent, Resources, Server;
    static List<Hashtable> s_served = new List<Hashtable>();

    public static void New()
    {
        Host.Quit();
        string root = Directory.CreateTempSubdirectory().FullName;
        Persistent = Path.Combine(root, "persistent");
        Resources = Path.Combine(root, "Resources");
        Server = Path.Combine(root, "server");
        Directory.CreateDirectory(Server);
        Directory.CreateDirectory(Resources);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources")))
        {
            File.Copy(file, Path.Combine(Resources, Path.GetFileName(file)));
        }
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Persistent);
        Environment.SetEnvironmentVariable("UNITY_RESOURCES_PATH", Resources);
        IMGameFace.m_gameServerURL = "file://" + Server + "/";
        BridafenGlobalVariables.s_globalVariables.m_globalPtrData = null;
        ((IManagedSingleton)CAssetManager.Singleton).Shutdown();
        s_served.Clear();
    }

    /// <summary>The game's scene: one GameObject with the bundle manifester and the asset loader.</summary>
    public static GameObject Game()
    {
        GameObject game = new GameObject("Game");
        game.AddComponent<CBundleManifester>();
        game.AddComponent<CAssetLoader>();
        return game;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; ++i)
        {
            Host.Frame();
        }
    }

    /// <summary>A bundle holding the given entries, each a file name then its text.</summary>
    public static byte[] Bundle(params string[] entries)
    {
        MemoryStream bytes = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            for (int i = 0; i < entries.Length; i += 2)
            {
                using (Stream entry = zip.CreateEntry(entries[i]).Open())
                {
                    entry.Write(Encoding.UTF8.GetBytes(entries[i + 1]));
                }
            }
        }
        return bytes.ToArray();
    }

    public static void Ship(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Resources, path)));
        File.WriteAllBytes(Path.Combine(Resources, path), bytes);
    }

    public static string Md5(byte[] bytes)
    {
        return Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Puts the bundle in the server folder and lists it, in place of any of its name, in the server's manifest.</summary>
    public static void Serve(string name, byte[] bytes, int version, int flagIndex = -1, string md5 = null)
    {
        File.WriteAllBytes(Path.Combine(Server, name), bytes);
        s_served.RemoveAll(h => (string)h["BundleName"] == name);
        s_served.Add(new Hashtable { { "BundleName", name }, { "Version", version }, { "m_flagIndex", flagIndex },
            { "BundleLocation", "file://" + Path.Combine(Server, name) }, { "MD5", md5 ?? Md5(bytes) } });
        File.WriteAllText(Path.Combine(Server, "GetManifestVersion.php"), MiniJSON.jsonEncode(s_served));
    }
}
