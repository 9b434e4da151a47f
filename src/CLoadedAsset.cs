/*
 * Holds one item loaded by CAssetLoader: the requested path, the loaded object, an instance when
 * it is a GameObject, the bundle it came from, and a reference count. Ref and Unload only adjust
 * the count. The loader calls GetRidOfEverything when the count reaches zero, which destroys what
 * was made and clears the fields so the pooled object can be reused.
 */
using System;
using UnityEngine;

public class CLoadedAsset
{
    public UnityEngine.Object m_asset;
    public GameObject m_instantiated;
    public AssetBundle m_assetBundle;
    public string m_assetPathStr = string.Empty;

    private int m_refCount = 0;

    public void Unload()
    {
        --m_refCount;
    }

    /// <summary>
    /// UnloadSubAsset runs before Init clears the bundle, since it acts only when no bundle is set;
    /// Init leaves the count as is.
    /// </summary>
    public void GetRidOfEverything()
    {
        if (m_instantiated != null)
        {
            GameObject.Destroy(m_instantiated);
        }

        UnloadSubAsset(m_asset);

        if( m_assetBundle != null )
        {
            m_assetBundle.Unload(true);
        }

        this.Init();
    }

    /// <summary>
    /// From a bundle only the last path segment is used, e.g. FX/Spark loads Spark; without a
    /// bundle the full path goes to Resources.
    /// </summary>
    public UnityEngine.Object LoadSubAsset(String subAssetName)
    {
        if (m_assetBundle != null)
        {
            int index = subAssetName.LastIndexOf("/");
            string bundleName = subAssetName.Substring(index + 1);

            return m_assetBundle.Load(bundleName);
        }
        return Resources.Load(subAssetName);
    }

    /// <summary>
    /// Releases only assets loaded from Resources that are not GameObjects, as
    /// Resources.UnloadAsset does not take GameObjects.
    /// </summary>
    public void UnloadSubAsset(UnityEngine.Object asset)
    {
        if (m_assetBundle == null && asset != null && asset.GetType() != typeof(GameObject))
        {
            DebugConsole.Log("Unload " + asset.name + " " + asset.GetType().ToString());
            Resources.UnloadAsset(asset);
        }
    }

    public void Init()
    {
        m_assetPathStr = string.Empty;
        m_instantiated = null;
        m_asset = null;
        m_assetBundle = null;
    }

    public void CreateFrom(CAssetLoader.CAssetQueueObj qo)
    {
        m_assetPathStr = qo.m_assetPathStr;
        m_instantiated = null;
        m_asset = null;
        m_assetBundle = null;
    }
    public void Ref()
    {
        ++m_refCount;
    }

    string GetAssetNameOnly()
    {
        return m_assetPathStr.Substring(m_assetPathStr.LastIndexOf("/") + 1);
    }

    /// <summary>
    /// Cuts at the first dot, e.g. Units/Tank.bytes gives Tank.
    /// </summary>
    string GetAssetNameWithoutExtension()
    {
        string str = GetAssetNameOnly();
        if (str.Contains("."))
        {
            str = str.Substring(0, str.IndexOf("."));
        }
        return str;
    }

    /// <summary>
    /// Cuts at the first dot anywhere in the path, including one in a folder name.
    /// </summary>
    string GetPathWithoutExtension()
    {
        string str = m_assetPathStr;
        if (str.Contains("."))
        {
            str = str.Substring(0, str.IndexOf("."));
        }
        return str;
    }

    public GameObject InstantiatedGO
    {
        get
        {
            return m_instantiated;
        }
    }

    public int RefCount
    {
        get
        {
            return m_refCount;
        }
    }
}
