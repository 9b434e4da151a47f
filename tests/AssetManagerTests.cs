/*
 * Loads JSON project objects out of shipped bundles through CAssetManager and checks sub-projects,
 * pointers, assets, sharing and unloading. TestProject adds fields of the editor types that the
 * JSON fills and counts its PostLoadLate calls; TestItem is what the pointer refers to. Every case
 * begins with a new scene and the game's GameObject, and ships six bundles: a parent with two
 * sub-projects, a bundle whose JSON has the wrong name, one that names a sub-project twice, and
 * those sub-projects.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class TestProject : DataEditor.ProjectObject
{
    public DataEditor.EditableDataObjectAsset m_icon;
    public List<TestItem> m_items;
    public DataEditor.Ptr<TestItem> m_chosen;
    public int m_postLoadLateCalls;

    /// <summary>
    /// Counts calls, so a case can check that a loaded project gets it exactly once.
    /// </summary>
    public override void PostLoadLate()
    {
        m_postLoadLateCalls++;
    }
}

public class TestItem
{
    public string m_label;
}

public class AssetManagerTests
{
    public AssetManagerTests()
    {
        Scene.New();
        Scene.Game();
        // The JSON's type picks TestProject; m_chosen holds 7, the id of the one item, and the
        // test expects the resource name fx/icon to read icon.txt from the same bundle.
        Scene.Ship("Bundles/parent.bytes", Scene.Bundle("parent.json", "{\"type\": \"TestProject\", \"m_icon\": {\"m_resourcename\": \"fx/icon\"}, " +
            "\"m_items\": [{\"id\": 7, \"m_label\": \"seven\"}], \"m_chosen\": 7, " +
            "\"m_referencedProjects\": [{\"m_resourcename\": \"subA\"}, {\"m_resourcename\": \"subB\"}]}", "icon.txt", "icon"));
        Scene.Ship("Bundles/subA.bytes", Scene.Bundle("subA.json", "{\"type\": \"DataEditor.ProjectObject\"}"));
        Scene.Ship("Bundles/subB.bytes", Scene.Bundle("subB.json", "{\"type\": \"DataEditor.ProjectObject\"}"));
        // broken.bytes holds other.json, not broken.json, so the bundle has no text of its own
        // name.
        Scene.Ship("Bundles/broken.bytes", Scene.Bundle("other.json", "{}"));
        // twice names subT two times.
        Scene.Ship("Bundles/twice.bytes", Scene.Bundle("twice.json", "{\"type\": \"DataEditor.ProjectObject\", " +
            "\"m_referencedProjects\": [{\"m_resourcename\": \"subT\"}, {\"m_resourcename\": \"subT\"}]}"));
        Scene.Ship("Bundles/subT.bytes", Scene.Bundle("subT.json", "{\"type\": \"TestProject\"}"));
    }

    // Loads the project and runs frames; the callbacks that came, in order.
    static List<DataEditor.ProjectObject> LoadProject(string path, int frames = 20)
    {
        List<DataEditor.ProjectObject> calls = new List<DataEditor.ProjectObject>();
        // The pointer is passed by ref but never read afterwards; results are taken only from the
        // callbacks.
        DataEditor.Ptr<DataEditor.ProjectObject> ptr = new DataEditor.Ptr<DataEditor.ProjectObject>();
        CAssetManager.Singleton.LoadProject(path, (po, param) => calls.Add(po), ref ptr, null);
        // With frames at 0, only a callback made during LoadProject itself is counted.
        Scene.Frames(frames);
        return calls;
    }

    [Fact]
    public void AProjectLoadsWithItsSubProjectsPointersAndAssets()
    {
        List<DataEditor.ProjectObject> calls = LoadProject("projects/parent");

        // There is one callback, for the parent only, though two sub-projects load with it.
        TestProject parent = (TestProject)Assert.Single(calls);
        Assert.Equal(1, parent.m_postLoadLateCalls);
        Assert.Equal("subA", parent.m_referencedProjectObjects[0].m_ptr.m_loadedAsset.m_assetPathStr);
        Assert.Equal("subB", parent.m_referencedProjectObjects[1].m_ptr.m_loadedAsset.m_assetPathStr);
        // The pointer holding id 7 resolves to the very item object in m_items.
        Assert.Same(parent.m_items[0], parent.m_chosen.m_ptr);
        Assert.Equal("seven", parent.m_chosen.m_ptr.m_label);
        Assert.Equal("icon", ((TextAsset)parent.m_icon.m_asset).text);
    }

    [Fact]
    public void ASubProjectNamedTwiceIsLoadedOnceAndCountedTwiceForItsParent()
    {
        DataEditor.ProjectObject parent = Assert.Single(LoadProject("twice"));
        // Both references count toward the parent, yet one subT object is shared and its
        // PostLoadLate runs once.
        Assert.Equal(2, parent.m_loadedReferenceProjects);
        TestProject sub = (TestProject)parent.m_referencedProjectObjects[1].m_ptr;
        Assert.Same(sub, parent.m_referencedProjectObjects[0].m_ptr);
        Assert.Equal(1, sub.m_postLoadLateCalls);
    }

    [Fact]
    public void ALoadedProjectIsSharedAndFreedOnlyAtItsLastUnload()
    {
        TestProject parent = (TestProject)LoadProject("projects/parent")[0];
        DataEditor.ProjectObject subA = parent.m_referencedProjectObjects[0].m_ptr;
        Object icon = parent.m_icon.m_asset;
        // A second load of a loaded project calls back during the call itself with the same object
        // and adds a reference.
        Assert.Same(parent, Assert.Single(LoadProject("projects/parent", 0)));
        Scene.Ship("note.txt", System.Text.Encoding.UTF8.GetBytes("note"));
        DataEditor.EditableDataObjectAsset note = new DataEditor.EditableDataObjectAsset { m_resourcename = "note" };
        // note is loaded on its own, outside any project.
        CAssetManager.Singleton.LoadAsset(note, new CLoadedAsset());

        // After two loads, the first unload only drops a count: the icon stays alive and subA
        // keeps its loaded asset.
        CAssetManager.Singleton.UnloadProject("projects/parent", parent);
        Assert.True(icon != null);
        Assert.NotNull(subA.m_loadedAsset);
        // The last unload destroys the icon, which the stub's == then reports as null, and frees
        // the sub-project, but leaves note loaded.
        CAssetManager.Singleton.UnloadProject("projects/parent", parent);
        Assert.True(icon == null);
        Assert.Null(subA.m_loadedAsset);
        Assert.NotNull(note.m_asset);
    }

    [Fact]
    public void AProjectBundleWithoutItsTextStillCallsBack()
    {
        // The callback still comes, once, with null.
        Assert.Null(Assert.Single(LoadProject("broken")));
    }

    [Fact]
    public void UnloadAllLeavesNothingLoaded()
    {
        TestProject parent = (TestProject)LoadProject("projects/parent")[0];
        Object icon = parent.m_icon.m_asset;
        LoadProject("projects/parent", 0);
        // UnloadAll ends both loads at once; afterwards a load needs frames again, so none comes
        // back with 0.
        CAssetManager.Singleton.UnloadAll();
        Assert.True(icon == null);
        Assert.Empty(LoadProject("projects/parent", 0));
    }
}
