/*
 * Runs CAssetLoader in a new scene over shipped bundles, bundles written to the persistent folder,
 * a server folder and plain Resources files, and checks what its callbacks receive. Load requests
 * one asset, lets 20 frames pass and returns whatever the callback handed over, or null if it
 * never ran; Text reads a loaded TextAsset. The cases cover lookup by file name, a downloaded copy
 * taking precedence, queue priority, counted unloading, refetching a broken download, a missing
 * name, and requests made after Quit.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

public class AssetLoaderTests
{
    CAssetLoader m_loader;

    public AssetLoaderTests()
    {
        Scene.New();
        // Scene.Game creates the GameObject holding the manifester and the loader; only the loader
        // is kept.
        m_loader = Scene.Game().GetComponent<CAssetLoader>();
    }

    CLoadedAsset Load(string path)
    {
        // Stays null if the callback never runs within the frames, which the Quit case relies on.
        CLoadedAsset loaded = null;
        m_loader.LoadAsset(path, (asset, param) => loaded = asset, null);
        Scene.Frames(20);
        return loaded;
    }

    static string Text(CLoadedAsset loaded)
    {
        return ((TextAsset)loaded.m_asset).text;
    }

    [Fact]
    public void ShippedBundlesAndResourcesLoadAndAreSharedByFileName()
    {
        // Bundles and PublishBundles are both searched; ui/plain.txt is a bare Resources file, not
        // a bundle.
        Scene.Ship("Bundles/menu.bytes", Scene.Bundle("menu.txt", "menu"));
        Scene.Ship("PublishBundles/shop.bytes", Scene.Bundle("shop.txt", "shop"));
        Scene.Ship("ui/plain.txt", Encoding.UTF8.GetBytes("plain"));

        CLoadedAsset menu = Load("ui/menu");
        Assert.Equal("menu", Text(menu));
        Assert.Equal("shop", Text(Load("shop")));
        Assert.Equal("plain", Text(Load("ui/plain")));
        // other/menu gets the very CLoadedAsset of ui/menu: only the file name, menu, is matched,
        // and the folder part is ignored.
        Assert.Same(menu, Load("other/menu"));
    }

    [Fact]
    public void ADownloadedBundleWinsAndAMainAssetIsInstantiated()
    {
        Scene.Ship("Bundles/menu.bytes", Scene.Bundle("menu.txt", "shipped"));
        // A copy in the persistent Bundles folder, written as if downloaded, is read in place of
        // the shipped one.
        File.WriteAllBytes(Path.Combine(Scene.Persistent, "Bundles", "menu.bytes"), Scene.Bundle("menu.txt", "downloaded"));
        Scene.Ship("Bundles/hero.bytes", Scene.Bundle("hero.prefab", ""));

        Assert.Equal("downloaded", Text(Load("menu")));
        // hero.prefab becomes a GameObject under the stub; the loaded asset is instantiated, and
        // the stub's Instantiate names the copy with (Clone).
        Assert.Equal("hero(Clone)", Load("hero").InstantiatedGO.name);
    }

    [Fact]
    public void APriorityRequestIsCalledBackBeforeThoseQueuedEarlier()
    {
        List<string> order = new List<string>();
        foreach (string name in new[] { "a", "b", "c" })
        {
            Scene.Ship("Bundles/" + name + ".bytes", Scene.Bundle(name + ".txt", name));
        }
        foreach (string name in new[] { "a", "b", "c" })
        {
            // Only c asks for priority; a count of 2 right after the three calls shows that a has
            // already left the queue, so c can only overtake b.
            m_loader.LoadAsset(name, (asset, param) => order.Add((string)param), name, name == "c");
        }
        Assert.Equal(2, m_loader.LoadingQueueCount);
        Scene.Frames(20);
        Assert.Equal(new[] { "a", "c", "b" }, order);
    }

    [Fact]
    public void UnloadAtZeroDestroysTheLoadAndTheNextLoadIsFresh()
    {
        Scene.Ship("Bundles/hero.bytes", Scene.Bundle("hero.prefab", ""));
        CLoadedAsset first = Load("hero");
        GameObject hero = first.InstantiatedGO;
        // Loading again returns the same object and raises its count to two, so the first Unload
        // only lowers it.
        Assert.Same(first, Load("hero"));

        m_loader.Unload(first);
        Assert.True(hero != null);
        m_loader.Unload(first);
        // The stub's == reports the destroyed GameObject as null.
        Assert.True(hero == null);
        GameObject again = Load("hero").InstantiatedGO;
        Assert.True(again != null);
        // A load after the count reached zero builds a new instance.
        Assert.NotSame(hero, again);
    }

    [Fact]
    public void ADownloadedFileThatIsNoBundleIsFetchedAgain()
    {
        byte[] bundle = Scene.Bundle("menu.txt", "fetched again");
        // Three bytes that are not a zip archive take the place of the downloaded bundle.
        File.WriteAllBytes(Path.Combine(Scene.Persistent, "Bundles", "menu.bytes"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(Scene.Server, "menu.bytes"), bundle);
        CBundleManifester.Singleton.m_serverManifestVersionDictionary["menu.bytes"] = new CBundleManifester.BundleDesc
        {
            BundleName = "menu.bytes", Version = 1, MD5 = Scene.Md5(bundle), BundleLocation = "file://" + Path.Combine(Scene.Server, "menu.bytes")
        };

        Assert.Equal("fetched again", Text(Load("menu")));
    }

    [Fact]
    public void ANameFoundNowhereIsCalledBackWithNoAssetAndTheQueueGoesOn()
    {
        Scene.Ship("Bundles/menu.bytes", Scene.Bundle("menu.txt", "menu"));
        List<CLoadedAsset> loaded = new List<CLoadedAsset>();
        // The missing name comes first; its callback still gets a CLoadedAsset with a null
        // m_asset, and menu is served after it.
        m_loader.LoadAsset("nowhere", (asset, param) => loaded.Add(asset), null);
        m_loader.LoadAsset("menu", (asset, param) => loaded.Add(asset), null);
        Scene.Frames(20);
        Assert.Equal(2, loaded.Count);
        Assert.Null(loaded[0].m_asset);
        Assert.Equal("menu", Text(loaded[1]));
    }

    [Fact]
    public void ARequestMadeAfterQuitIsNeverCalledBack()
    {
        Scene.Ship("Bundles/menu.bytes", Scene.Bundle("menu.txt", "menu"));
        // Quit comes after the scene is built: the 20 frames pass but the callback never runs, so
        // Load returns null.
        Host.Quit();
        Assert.Null(Load("menu"));
    }
}
