/*
 * Queues asset requests by path and serves them one at a time from a single coroutine. For each
 * request it tries, in turn, a bundle file under the persistent data folder, a bundle stored as a
 * TextAsset under Resources Bundles/ or PublishBundles/, and finally a plain Resources load.
 * Results are pooled CLoadedAsset entries, cached by the last path segment and reference counted:
 * each request adds a reference, and Unload removes one, destroying the entry at zero. A bundle
 * file that fails to open, or a name the CBundleManifester is fetching, makes the coroutine wait
 * and retry. A request's callback, if given, runs once, and the request object then goes back to
 * its pool.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Diagnostics;

public class CAssetLoader : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, and the Singleton property returns it as is, so it stays null until a
    /// component has woken; a second component replaces the first.
    /// </summary>
    public static CAssetLoader s_instance = null;
    /// <summary>
    /// Called once per request; the entry passed may have neither m_asset nor m_instantiated set
    /// when nothing could be found.
    /// </summary>
    public delegate void AssetLoadedCallback( CLoadedAsset loadedAsset, object cbParam );

    /// <summary>
    /// Appended to the bundle key to form the file name, e.g. Tank becomes Tank.bytes.
    /// </summary>
    private static string BUNDLE_POSTFIX = ".bytes";
    /// <summary>
    /// Used both as the subfolder of the persistent data path and as the Resources folder holding
    /// bundle bytes.
    /// </summary>
    private static string BUNDLE_DIR = "Bundles/";
    /// <summary>
    /// Second Resources folder, tried only when Bundles/ holds no TextAsset of that name.
    /// </summary>
    private static string BUNDLE2_DIR = "PublishBundles/";

    private bool DBG_WAIT = false;
    /// <summary>
    /// The WWW reading the current persistent bundle; it is disposed and cleared once its bundle
    /// has been used or found bad.
    /// </summary>
    private WWW m_currentWWW = null;
    /// <summary>
    /// True while a ProcessQueue coroutine runs; LoadAsset starts one only when this is false, so
    /// at most one drains the queue.
    /// </summary>
    private bool m_processRunning = false;
    public enum LoadLocation
    {
        CachedBundle,
        LocalBundle,
        LocalResource
    }

    /// <summary>
    /// Both flags are set true again at the end of Init, after the config file is applied, so only
    /// later changes from code take effect.
    /// </summary>
    public bool m_usePersistentBundles = true;
    public bool m_useLocalBundles = true;

    /// <summary>
    /// One pending request: the path as given, plus the callback and its argument. Pooled;
    /// ProcessQueue returns it after the callback.
    /// </summary>
    public class CAssetQueueObj
    {
        public string m_assetPathStr;
        public CAssetLoader.AssetLoadedCallback m_callback;
        public object m_cbParam;
    }

    /// <summary>
    /// Pool of loaded entries; its ActiveObjects list is what Restart walks.
    /// </summary>
    private CObjectPool< CLoadedAsset > m_assetPool = new CObjectPool< CLoadedAsset >();

    private CObjectPool<CAssetQueueObj> m_queueRequests = new CObjectPool<CAssetQueueObj>();

    private StackQueue<CAssetQueueObj> m_loadQueue = new StackQueue<CAssetQueueObj>();
    private System.Diagnostics.Stopwatch m_stopWatch = new System.Diagnostics.Stopwatch();

    /// <summary>
    /// Entries keyed by the last path segment, so Units/Tank and Props/Tank share one entry.
    /// </summary>
    private Dictionary< string, CLoadedAsset > m_assetDict = new Dictionary< string, CLoadedAsset >();

    /// <summary>
    /// Once OnApplicationQuit sets this, LoadAsset and Unload do nothing.
    /// </summary>
    [HideInInspector]
    public bool m_quiting = false;

    public static CAssetLoader Singleton
    {
        get
        {
            return s_instance;
        }
    }

    void Awake()
    {
        s_instance = this;
        Init();
    }

    void Init()
    {
        m_assetDict.Clear();
        m_assetPool.Init(256);
        m_queueRequests.Init(32);

        // An optional JSON config under Resources may fill this component's public fields; without
        // it the defaults stay.
        TextAsset jsonAsset = Resources.Load("AssetLoaderConfig") as TextAsset;
        if (jsonAsset != null)
        {
            Hashtable hashtable = MiniJSON.jsonDecode(jsonAsset.text) as Hashtable;
            EditableDataObjectFactory.FillObject(this, hashtable);
        }
        m_useLocalBundles = true;
        m_usePersistentBundles = true;
    }

    void OnApplicationQuit()
    {
        m_quiting = true;
    }

    /// <summary>
    /// With priority the request goes in through Push, otherwise through Enqueue; ProcessQueue
    /// takes requests with Dequeue. StartCoroutine runs the coroutine up to its first yield at
    /// once, so a request for an already cached key can be called back before this returns.
    /// </summary>
    public void LoadAsset(string assetPath, AssetLoadedCallback callback, object cbParam, bool priority = false)
    {
        if (m_quiting) return;
        CAssetQueueObj qo = m_queueRequests.ReserveObject();
        qo.m_assetPathStr = assetPath;
        qo.m_callback = callback;
        qo.m_cbParam = cbParam;
        if (priority)
        {
            m_loadQueue.Push(qo);
        }
        else
        {
            m_loadQueue.Enqueue(qo);
        }
        if (!m_processRunning)
        {
            // Set before starting, so a LoadAsset made from a callback during that first
            // synchronous run does not start a second coroutine.
            m_processRunning = true;
            StartCoroutine(ProcessQueue());
        }
    }

    public void Restart()
    {
        // Unloads every pooled entry's bundle together with the objects loaded from it, but leaves
        // the entries in the pool and the cache.
        LinkedListNode<CLoadedAsset> node = m_assetPool.ActiveObjects.First;
        while( node != null )
        {
            CLoadedAsset asset = node.Value;
            if( asset.m_assetBundle != null )
            {
                asset.m_assetBundle.Unload( true );
                asset.m_assetBundle = null;
            }

            node = node.Next;
        }
    }

    /// <summary>
    /// Drops one reference; at zero the entry's objects are destroyed, it returns to the pool and
    /// its cache key is removed. The key is built as in ProcessQueue, e.g. Units/Tank gives Tank; a
    /// path with no slash is used whole.
    /// </summary>
    public void Unload(CLoadedAsset asset)
    {
        if (m_quiting) return;

        int index = asset.m_assetPathStr.LastIndexOf("/");
        string bundleName = asset.m_assetPathStr.Substring(index + 1);

        asset.Unload();
        if (asset.RefCount <= 0)
        {
            asset.GetRidOfEverything();
            m_assetPool.FreeObject(asset);
            m_assetDict.Remove(bundleName);
        }
    }

    string GetLoadDirectory()
    {
        // Prefix that turns an absolute file path into a URL WWW can read.
        return "file:///";
    }

    public static string GetBundleDirectory()
    {
        return Application.persistentDataPath + "/" + BUNDLE_DIR;
    }


    /// <summary>
    /// Reserves a pooled entry holding one reference, the one the current request owns, and records
    /// its path and bundle.
    /// </summary>
    CLoadedAsset CreateLoadedAsset( CAssetQueueObj qo, AssetBundle ab, string bundleName )
    {
        var la = m_assetPool.ReserveObject();
        la.Ref();
        la.CreateFrom(qo);
        la.m_assetBundle = ab;
        return la;
    }

    /// <summary>
    /// Handles one request per pass and yields at least one frame after each, until the queue is
    /// empty; a request waiting on a download holds up all behind it.
    /// </summary>
    IEnumerator ProcessQueue()
    {

        m_stopWatch.Start();
        
        while (m_loadQueue.Count > 0)
        {
            CAssetQueueObj queueObj = m_loadQueue.Dequeue();

            CLoadedAsset la = null;

            int index = queueObj.m_assetPathStr.LastIndexOf("/");
            string bundleName = queueObj.m_assetPathStr.Substring(index + 1);

            // A cache hit returns the shared asset with one more reference, owned by this request.
            if (m_assetDict.ContainsKey(bundleName))
            {
                la = m_assetDict[bundleName];
                la.Ref();
            }
            else
            {
                string assetPath = bundleName;
                // Adds the suffix unless the name already contains it anywhere, e.g. Tank becomes
                // Tank.bytes.
                if( !assetPath.Contains( BUNDLE_POSTFIX ) )
                {
                    assetPath += BUNDLE_POSTFIX;
                }
            
                // Retries until something loads. A corrupt downloaded bundle, or a resource that
                // cannot be found but that the manifester is now downloading, loops back here.
                while (true)
                {
                    if (m_usePersistentBundles)
                    {
                        // Waits frame by frame while the manifester reports this file as pending,
                        // flagging that downloads are in progress.
                        while (CBundleManifester.Singleton.WaitingToUpdateBundle(assetPath))
                        {
                            CBundleManifester.s_downloadingBundles = true;
                            yield return null;
                        }
                    }

                    yield return null;

                    // Looks for the downloaded file, e.g. persistentDataPath/Bundles/Tank.bytes.
                    FileInfo info = new FileInfo(GetBundleDirectory() + assetPath);
                    if( info != null && info.Exists && m_usePersistentBundles )
                    {
                        m_currentWWW = new WWW(GetLoadDirectory() + info.FullName);
                        yield return m_currentWWW;
                        AssetBundle ab = m_currentWWW.assetBundle;

                        // A file that does not open as a bundle is handed back for download; after
                        // two frames the loop retries, and the wait above then holds until the
                        // file is fetched again.
                        if( ab == null )
                        {
                            DebugConsole.Log("Bad bundle - Redownloading" + assetPath );
                            CBundleManifester.Singleton.Redownload(assetPath);
                            m_currentWWW.Dispose();
                            m_currentWWW = null;
                            yield return null;
                            yield return null;
                            continue;
                        }                        
                        
                        la = CreateLoadedAsset( queueObj, ab, bundleName );
                        
                        // A bundle with a main asset is instantiated, cast as a GameObject;
                        // otherwise a TextAsset named like the bundle key is read from it.
                        if( la.m_assetBundle.mainAsset != null )
                        {
                            la.m_instantiated = (GameObject)Instantiate(la.m_assetBundle.mainAsset);
                        }
                        else
                        {
                            AssetBundleRequest abr = la.m_assetBundle.LoadAsync(bundleName, typeof(TextAsset));
                            yield return abr;
                            la.m_asset = abr.asset;
                        }
                        m_currentWWW.Dispose();
                        m_currentWWW = null;
                    }
                    else
                    {
                        // With no usable downloaded file, bundle bytes shipped under Resources are
                        // tried, Bundles/ first, then PublishBundles/. Each is turned into a
                        // bundle in memory and read the same way as a downloaded one.
                        TextAsset txt = Resources.Load(BUNDLE_DIR + bundleName) as TextAsset;
                        if (txt != null && m_useLocalBundles)
                        {
                            DebugConsole.Log("Loading Local bundle " + assetPath);
                            AssetBundleCreateRequest abcr = AssetBundle.CreateFromMemory(txt.bytes);
                            while (!abcr.isDone)
                            {
                                yield return null;
                            }
                            AssetBundle ab = abcr.assetBundle;

                            la = CreateLoadedAsset(queueObj, ab, bundleName);
                            if (la.m_assetBundle.mainAsset != null)
                            {
                                la.m_instantiated = (GameObject)Instantiate(la.m_assetBundle.mainAsset);
                            }
                            else
                            {
                                AssetBundleRequest abr = la.m_assetBundle.LoadAsync(bundleName, typeof(TextAsset));
                                while (!abr.isDone)
                                {
                                    yield return null;
                                }
                                la.m_asset = abr.asset;
                            }
                        }
                        else
                        {
                            txt = Resources.Load(BUNDLE2_DIR + bundleName) as TextAsset;
                            if (txt != null && m_useLocalBundles)
                            {
                                DebugConsole.Log("Loading Local bundle " + assetPath);
                                AssetBundleCreateRequest abcr = AssetBundle.CreateFromMemory(txt.bytes);
                                while (!abcr.isDone)
                                {
                                    yield return null;
                                }
                                AssetBundle ab = abcr.assetBundle;

                                la = CreateLoadedAsset(queueObj, ab, bundleName);
                                if (la.m_assetBundle.mainAsset != null)
                                {
                                    la.m_instantiated = (GameObject)Instantiate(la.m_assetBundle.mainAsset);
                                }
                                else
                                {
                                    AssetBundleRequest abr = la.m_assetBundle.LoadAsync(bundleName, typeof(TextAsset));
                                    while (!abr.isDone)
                                    {
                                        yield return null;
                                    }
                                    la.m_asset = abr.asset;
                                }
                            }
                            else
                            {

                                // The last fallback loads the full requested path straight from
                                // Resources, with no bundle.
                                DebugConsole.Log("Loading Asset " + assetPath);
                                la = m_assetPool.ReserveObject();
                                la.CreateFrom(queueObj);
                                la.Ref();
                                la.m_asset = Resources.Load(queueObj.m_assetPathStr);
                                // A name that no download is coming for is called back with no
                                // asset; before a retry, this attempt's pooled object goes back.
                                if (la.m_asset == null)
                                {
                                    List<string> bNames = new List<string>();
                                    bNames.Add(assetPath);
                                    CBundleManifester.Singleton.CheckForNew(bNames);
                                    if (CBundleManifester.Singleton.WaitingToUpdateBundle(assetPath))
                                    {
                                        Unload(la);
                                        continue;
                                    }
                                }
                                // Only GameObjects get an instance; other asset types are kept in
                                // m_asset alone.
                                if (la.m_asset is GameObject)
                                {
                                    la.m_instantiated = (GameObject)Instantiate(la.m_asset);
                                }
                            }
                        }
                    }

                    break;
                }

                // Only this coroutine adds to the cache and only one runs, so the key found absent
                // at the top is still absent here despite the yields in between.
                if (la != null)
                {
                    m_assetDict.Add(bundleName, la);
                }
            }

            // The callback sees the entry while its bundle is still loaded, so it can take
            // sub-assets from it.
            if( queueObj.m_callback != null )
            {
                queueObj.m_callback( la,  queueObj.m_cbParam );
            }

            // Project requests carry pooled parameters from CAssetManager, which go back to that
            // pool here, so callbacks must not keep them.
            CAssetManager.ProjectCallbackParams pcp = queueObj.m_cbParam as CAssetManager.ProjectCallbackParams;
            if (pcp != null)
            {
                CAssetManager.Singleton.m_projectParamPool.FreeObject(pcp);
            }

            m_queueRequests.FreeObject(queueObj);

            // Unload(false) frees the bundle's own data but keeps the objects already loaded from
            // it, which the entry still holds.
            if (la != null && la.m_assetBundle != null)
            {
                la.m_assetBundle.Unload(false);
            }

            yield return null;
        }
        // Cleared here so the next LoadAsset starts a fresh coroutine.
        m_processRunning = false;

        m_stopWatch.Stop();
        // Milliseconds to seconds, e.g. 2500 gives 2.5.
        float timeTaken = m_stopWatch.ElapsedMilliseconds * 0.001f;
        DebugConsole.Log("<color=blue>==== PvP ====</color> Total Bundles Loaded Finish - Elapsed Time: " + timeTaken + " seconds");
       

    }

    /// <summary>
    /// Counts requests not yet taken; the one being processed has already been dequeued.
    /// </summary>
    public int LoadingQueueCount
    {
        get
        {
            return m_loadQueue.Count;
        }
    }
}
