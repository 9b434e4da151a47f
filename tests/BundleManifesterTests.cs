/*
 * Runs CBundleManifester's version check against a server folder whose manifest Scene.Serve
 * writes, a shipped Manifest.json and the persistent folder, and checks what is downloaded, queued
 * and kept. Each case builds a new scene with a Start GameObject whose receiver counts the start
 * callback. LoadVersions adds the game's GameObject, registers that callback, starts the check and
 * runs frames. A second run in the same case comes after Host.Quit and works from the files the
 * first run left.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Xunit;

public class BundleManifesterTests
{
    StartReceiver m_receiver;

    public BundleManifesterTests()
    {
        Scene.New();
        // Only m_calls is read back; the GameObject is the target handed to SetStartCallback.
        m_receiver = new GameObject("Start").AddComponent<StartReceiver>();
    }

    class StartReceiver : MonoBehaviour
    {
        public int m_calls;

        /// <summary>
        /// It is private and reached only through the name given to SetStartCallback.
        /// </summary>
        void OnBundlesChecked()
        {
            m_calls++;
        }
    }

    static string Downloaded(string name)
    {
        return Path.Combine(Scene.Persistent, "Bundles", name);
    }

    // A new scene calls LoadVersions; onChecked runs in its callback, before any download.
    CBundleManifester LoadVersions(System.Action<CBundleManifester> onChecked = null, int frames = 10)
    {
        // Each call makes a new game GameObject and so a new manifester, as a new run of the game
        // would.
        CBundleManifester manifester = Scene.Game().GetComponent<CBundleManifester>();
        manifester.SetStartCallback(m_receiver.gameObject, "OnBundlesChecked");
        // onChecked gets the manifester, so a case can query it inside the callback.
        manifester.LoadVersions(() => onChecked?.Invoke(manifester));
        Scene.Frames(frames);
        return manifester;
    }

    [Fact]
    public void AFirstRunDownloadsANewBundleAndTheNextRunKeepsIt()
    {
        byte[] bundle = Scene.Bundle("menu.txt", "menu"), shipped = Scene.Bundle("shop.txt", "shop");
        // The shipped manifest lists shop.bytes, which ships in Resources; menu.bytes exists only
        // on the server.
        Scene.Ship("Manifest.json", Encoding.UTF8.GetBytes("{\"items\": [{\"BundleName\": \"shop.bytes\", \"Version\": 1}]}"));
        Scene.Ship("Bundles/shop.bytes", shipped);
        Scene.Serve("menu.bytes", bundle, 1);
        LoadVersions();
        Assert.Equal(1, m_receiver.m_calls);

        // The shipped shop bundle is copied to the persistent folder byte for byte, and menu is
        // downloaded.
        Assert.Equal(shipped, File.ReadAllBytes(Downloaded("shop.bytes")));
        Assert.Equal(bundle, File.ReadAllBytes(Downloaded("menu.bytes")));
        // The saved manifest does not decode as plain JSON, so MiniJSON returns null.
        Assert.Null(MiniJSON.jsonDecode(File.ReadAllText(Path.Combine(Scene.Persistent, "BundleManifest.txt"))));

        Host.Quit();
        int remaining = -1;
        CBundleManifester second = LoadVersions(m => remaining = m.GetRemainingCount());
        // The second run finds both bundles downloaded and queues nothing, while the start
        // callback comes again, for a count of 2.
        Assert.Equal(0, remaining);
        Assert.True(second.m_currentManifestVersionDictionary["menu.bytes"].m_downloaded);
        Assert.True(second.m_currentManifestVersionDictionary["shop.bytes"].m_downloaded);
        Assert.Equal(2, m_receiver.m_calls);
    }

    [Fact]
    public void WithNoServerAndAManifestThatCannotBeReadOrRegeneratedBothCallbacksStillCome()
    {
        // No Manifest.json ships, and no server manifest exists, since nothing was served.
        File.Delete(Path.Combine(Scene.Resources, "Manifest.json"));
        Directory.CreateDirectory(Scene.Persistent);
        // The saved manifest names a.bytes twice.
        CFileWriter.SaveTextEncrypted("BundleManifest.txt", "[{\"BundleName\": \"a.bytes\"}, {\"BundleName\": \"a.bytes\"}]");
        bool called = false;
        LoadVersions(m => called = true);
        Assert.True(called);
        Assert.Equal(1, m_receiver.m_calls);
    }

    [Fact]
    public void ABundleWhoseMd5DoesNotMatchIsNotKept()
    {
        // The MD5 given is not that of the bytes, so the downloaded file must not stay.
        Scene.Serve("menu.bytes", Scene.Bundle("menu.txt", "menu"), 1, -1, "0123456789abcdef0123456789abcdef");
        LoadVersions();
        Assert.False(File.Exists(Downloaded("menu.bytes")));
    }

    [Fact]
    public void OnlyANewerVersionOfADownloadedBundleIsQueued()
    {
        byte[] bundle = Scene.Bundle("a.txt", "a");
        Scene.Serve("a.bytes", bundle, 1);
        Scene.Serve("b.bytes", bundle, 1);
        LoadVersions();
        Host.Quit();

        // Serve replaces b's entry, so the server now lists b at version 2 and a still at 1.
        Scene.Serve("b.bytes", bundle, 2);
        List<bool> waiting = new List<bool>();
        // Both questions are asked inside the callback; only b, whose server version is above the
        // downloaded one, is waiting.
        LoadVersions(m => waiting.AddRange(new[] { m.WaitingToUpdateBundle("a.bytes"), m.WaitingToUpdateBundle("b.bytes") }));
        Assert.Equal(new[] { false, true }, waiting);
    }

    [Fact]
    public void ANewBundleWithAQuestFlagIsQueuedOnlyWhenTheFlagIsSet()
    {
        // Flag index 2 ties the bundle to the third quest flag; with no global data, as Scene.New
        // leaves it, nothing is queued.
        Scene.Serve("quest.bytes", Scene.Bundle("quest.txt", "quest"), 1, 2);
        int remaining = -1;
        LoadVersions(m => remaining = m.GetRemainingCount());
        Assert.Equal(0, remaining);

        Host.Quit();
        EngineData.QuestFlagsData flags = new EngineData.QuestFlagsData();
        // Index 2 is true, so the second run queues one bundle and downloads it.
        flags.m_questFlags.AddRange(new[] { false, false, true });
        BridafenGlobalVariables.s_globalVariables.m_globalPtrData = new EngineData.GlobalPtrData { m_DownloadQuestFlags = flags };
        LoadVersions(m => remaining = m.GetRemainingCount());
        Assert.Equal(1, remaining);
        Assert.True(File.Exists(Downloaded("quest.bytes")));
    }

    [Fact]
    public void WaitingForAQueuedBundleMovesItToTheFront()
    {
        Scene.Serve("a.bytes", Scene.Bundle("a.txt", "a"), 1);
        Scene.Serve("b.bytes", Scene.Bundle("b.txt", "b"), 1);
        // The helper runs zero frames; b is asked for in the callback, though a comes first in the
        // server's list.
        LoadVersions(m => m.WaitingToUpdateBundle("b.bytes"), 0);
        // Frames run until either file appears, at most ten, so the check sees which one came
        // first.
        for (int i = 0; i < 10 && !File.Exists(Downloaded("a.bytes")) && !File.Exists(Downloaded("b.bytes")); ++i)
        {
            Host.Frame();
        }
        Assert.True(File.Exists(Downloaded("b.bytes")));
        Assert.False(File.Exists(Downloaded("a.bytes")));
    }
}
