/*
 * Keeps two name-to-BundleDesc maps, one for bundles on the device and one for the server's list,
 * and downloads bundles where they differ. LoadVersions reads the encrypted local manifest,
 * seeding it and the bundle files from Resources on first run, then starts CheckVersions.
 * CheckVersions fetches the server list, queues bundles that are newer, missing from disk or newly
 * unlocked, then fires the callbacks. CR_ProcessQueue, started in Awake, runs for the object's
 * lifetime, downloading the queue head, checking its MD5 and moving it into the bundle folder
 * before saving the local manifest. Redownload, CheckForNew and WaitingToUpdateBundle add to or
 * reorder that queue.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using System.Text;

public class CBundleManifester : MonoBehaviour
{
    /// <summary>
    /// One manifest entry; EditableDataObjectFactory converts manifest hashtables to and from this
    /// type.
    /// </summary>
    public class BundleDesc
    {
               
        public string BundleName;
        public int Version;
        public string BundleLocation;
        /// <summary>
        /// Negative means no quest flag is needed; otherwise a bundle absent from the local
        /// manifest is queued only when this quest flag is set.
        /// </summary>
        public int m_flagIndex;
        /// <summary>
        /// Recomputed from the file's presence in the bundle folder on each load and set true after
        /// a verified download; a local entry with false is queued again.
        /// </summary>
        public bool m_downloaded;
        /// <summary>
        /// Matched case-sensitively against the downloaded bytes' digest written as lowercase hex.
        /// </summary>
        public string MD5;

        public BundleDesc()
        {
        }

        /// <summary>
        /// Copies only name, version and location; the target keeps its own flag index, downloaded
        /// state and MD5.
        /// </summary>
        public void Copy(BundleDesc bd)
        {
            BundleName = bd.BundleName;
            Version = bd.Version;
            BundleLocation = bd.BundleLocation;
        }
    }

    private static CBundleManifester s_instance;

    public Dictionary<string, BundleDesc> m_currentManifestVersionDictionary;
    public Dictionary<string, BundleDesc> m_serverManifestVersionDictionary;
    /// <summary>
    /// Download queue; index 0 is the next bundle CR_ProcessQueue takes.
    /// </summary>
    private List<BundleDesc> m_possibleUpdates;

    private WWW             m_currentDownload = null;
    private string          m_currentDownloadBundleName = string.Empty;

    // static strings

    static string DOWNLOAD_DIR = "/BundleDownloads/";
    static string BUNDLE_DIR = "/Bundles/";
    static string RES_BUNDLE_DIR = "Bundles/";

    /// <summary>
    /// CR_ProcessQueue replaces this prefix with REP_DOWNLOAD_SERVER_URL in every BundleLocation.
    /// </summary>
    public static string DOWNLOAD_SERVER_URL;
    public static string REP_DOWNLOAD_SERVER_URL;
    private static string s_serverPath;

    public static CBundleManifester Singleton {
        get { return s_instance; }
    }

    private static GameObject m_callbackGO;
    private static string m_callback;

    public static bool s_downloadingBundles;

    void Awake()
    {
        // No guard, so the most recently woken instance becomes the singleton.
        s_instance = this;
        Init();

        // Kick off our bundle download process.
        StartCoroutine( CR_ProcessQueue() );
    }

    /// <summary>
    /// Both fields are static, so the last call applies to all instances. A non-null object also
    /// needs a non-null name, because CheckVersions reads its Length.
    /// </summary>
    public void SetStartCallback(GameObject go, string cb)
    {
        m_callbackGO = go;
        m_callback = cb;
    }

    void Start()
    {
        // CR_ProcessQueue waits one frame before its first pass, by which time Start has run and
        // set these.
        DOWNLOAD_SERVER_URL = IdolLanguage.Get("bundle.orig.loc");
        REP_DOWNLOAD_SERVER_URL = IdolLanguage.Get("bundle.new.loc");
    }

    private void Init()
    {
        m_currentManifestVersionDictionary = new Dictionary<string, BundleDesc>();        
        m_serverManifestVersionDictionary = new Dictionary<string, BundleDesc>();
        m_possibleUpdates = new List<BundleDesc>();

        m_currentDownload = null;
        m_currentDownloadBundleName = string.Empty;

        DirectoryInfo bundleDir = new DirectoryInfo(Application.persistentDataPath + BUNDLE_DIR);
        if(!bundleDir.Exists)
            bundleDir.Create();
    
        DirectoryInfo downloadDir = new DirectoryInfo(Application.persistentDataPath + DOWNLOAD_DIR);
        if(!downloadDir.Exists)
            downloadDir.Create();
    }

    /// <summary>
    /// Counts queued bundles only; the one downloading has already left the list.
    /// </summary>
    public int GetRemainingCount()
    {
        return m_possibleUpdates.Count;
    }

    // for initial load
    private void LoadResourceVersion()
    {
        TextAsset versionAsset = Resources.Load("Manifest") as TextAsset;
        // Without the resource nothing is copied and BundleManifest.txt is not written.
        if(versionAsset == null)
        {
            Debug.LogWarning("Hey Sam, what's up with this? It's as if you checked in something and left the building before having anyone try it. That couldn't be though, could it?");
            return;
        }
        
        string jsonData = versionAsset.text;

        Hashtable ht = MiniJSON.jsonDecode(jsonData) as Hashtable;
        if (ht == null)
        {
            DebugConsole.Log("Error no hashtable");
            return;
        }

        ArrayList inventory = ht["items"] as ArrayList;
        Hashtable itemHt = null;
        Hashtable file = null;
        ArrayList outList = new ArrayList();

        if (inventory == null)
        {
            DebugConsole.Log("Error no arraylist");
            return;
        }
        
        BundleDesc bd = null;
        for (int j = 0; j < inventory.Count; j++)
        {
            itemHt = inventory[j] as Hashtable;
            // Each item is rebuilt and hashed back into outList, so the saved manifest is a plain
            // JSON array of entries, the shape LoadVersions reads, not the resource's items
            // object.
            bd = EditableDataObjectFactory.CreateObject(typeof(BundleDesc), itemHt, null, null, null, -1, -1) as BundleDesc;
            if (bd != null)
            {
                file = new Hashtable();
                EditableDataObjectFactory.HashObject(bd, file);
                outList.Add(file);
                
                // file copy
                String name = bd.BundleName.Replace(".bytes", string.Empty);
                DebugConsole.Log("getting file " + name);
                
                try
                {
                    // Resources load without the extension: ui.bytes is loaded as Bundles/ui and
                    // written back as ui.bytes. Replace removes every .bytes in the name, not only
                    // a trailing one.
                    TextAsset ta = Resources.Load(RES_BUNDLE_DIR + name) as TextAsset;
                    System.IO.File.WriteAllBytes(Application.persistentDataPath + BUNDLE_DIR + bd.BundleName, ta.bytes );
                    Resources.UnloadAsset(ta);
                }
                catch( Exception e)
                {
                    // A missing resource leaves ta null and the write throws; the entry stays in
                    // outList, so on load it is marked not downloaded and CheckVersions queues it
                    // if the server lists it.
                    if(bd != null && bd.BundleName != null)
                    {
                        DebugConsole.Log("Copy Error " + Application.persistentDataPath + BUNDLE_DIR + bd.BundleName);
                    }
                    else
                    {
                        DebugConsole.Log("Error Bundle is bad...");
                    }
                } 
            }
            else
            {
                DebugConsole.Log("No item");
            }
        }

        DebugConsole.Log("Writing");
        string json = MiniJSON.jsonEncode(outList);
        
        CFileWriter.SaveTextEncrypted("BundleManifest.txt", json);
    }
    
    // get manifest version from server

    public delegate void LoadedCallback();

    // A manifest that still fails to load after regenerating it is checked against the server as
    // it stands.
    public void LoadVersions(LoadedCallback cb, bool regenerate = true)
    {
        string filename = "BundleManifest.txt";
        if (!CFileWriter.FileExistsEncrypted(filename))
        {
            DebugConsole.Log("Load Versions");
            LoadResourceVersion();
        }

        try
        {
            // Any exception from here on, including Add throwing on a duplicate BundleName, goes
            // to the catch below.
            string json = CFileWriter.LoadTextEncrypted(filename);
            ArrayList decodedArray = MiniJSON.jsonDecode(json) as ArrayList;

            // An unparsable file only logs; the map keeps its previous contents and the server
            // check still runs.
            if (decodedArray == null)
            {
                DebugConsole.LogWarning("Unable to parse Json file: " + filename);
            }
            else
            {
                m_currentManifestVersionDictionary.Clear();
                Hashtable ht = null;
                BundleDesc bundleDesc = null;

                for (int i = 0; i < decodedArray.Count; ++i)
                {
                    ht = decodedArray[i] as Hashtable;
                    bundleDesc = EditableDataObjectFactory.CreateObject(typeof(BundleDesc), ht, null, null, null, -1, -1) as BundleDesc;
    
                    if (bundleDesc != null)
                    {
                        bundleDesc.m_downloaded = CFileWriter.FileExists(Application.persistentDataPath + BUNDLE_DIR + bundleDesc.BundleName);
                        m_currentManifestVersionDictionary.Add(bundleDesc.BundleName, bundleDesc);
                    }
                }
            }
            
            StartCoroutine(CheckVersions(cb));
        }
        catch (System.Exception e)       
        {
            DebugConsole.LogError("Exception Caught while loading BundleManifest.txt: " + e);
            // The retry passes false, which limits each call to one regeneration.
            if (!regenerate)
            {
                StartCoroutine(CheckVersions(cb));
                return;
            }
            DebugConsole.Log("Load Versions");
            LoadResourceVersion();
            LoadVersions(cb, false);
        }
    }

    public IEnumerator CheckVersions(LoadedCallback cb)
    {
        WWWForm form = new WWWForm();

        DebugConsole.Log("Checking Manifest Versions");
        form.AddField("versionManifestName", "ManifestVersions");
        form.AddField("platform", "1");

        string URL = IMGameFace.m_gameServerURL + "GetManifestVersion.php";

        WWWManager.WWWRequestInstance ri = WWWManager.Singleton.GetWebRequestInstance();

        StartCoroutine(WWWManager.Singleton.CR_WWWRequest(URL, form,ri));
           
        // Polls once per frame until the shared request object reports finished.
        while(!ri.m_finished)
        {
            yield return null;
        }
        
        if(ri.m_status != WWWManager.WWWState.Successful)
        {
            DebugConsole.Log("GetManifestVersion returned an error");
        }
        else
        {

            ArrayList decodedArray = ri.m_results;

            if (decodedArray == null)
            {
                DebugConsole.LogWarning("Unable to parse Json file: " + URL);
                DebugConsole.Log("Response " + ri.m_json);
            }
            else
            {
                string json = MiniJSON.jsonEncode(decodedArray);
                CFileWriter.SaveTextEncrypted("ServerBundleManifest.txt", json);

                m_serverManifestVersionDictionary.Clear();
                Hashtable ht = null;
                List<BundleDesc> updateList = new List<BundleDesc>();

                BundleDesc serverBundleDesc = null;
                BundleDesc bundleDesc = null;
                EngineData.QuestFlagsData qfd = null;
                // Without quest flags, only bundles with a negative m_flagIndex can be newly
                // queued.
                if (BridafenGlobalVariables.s_globalVariables.m_globalPtrData!=null)
                {
                    qfd = BridafenGlobalVariables.s_globalVariables.m_globalPtrData.m_DownloadQuestFlags;
                }

                for (int i = 0; i < decodedArray.Count; ++i)
                {
                    ht = decodedArray[i] as Hashtable;
                    serverBundleDesc = EditableDataObjectFactory.CreateObject(typeof(BundleDesc), ht, null, null, null, -1, -1) as BundleDesc;
    
                    if (serverBundleDesc != null)
                    {
                        if (m_currentManifestVersionDictionary.ContainsKey(serverBundleDesc.BundleName))
                        {
                            // we have this, see if its an upgrade
                            bundleDesc = m_currentManifestVersionDictionary[serverBundleDesc.BundleName];
                            // Local version 3 against server version 4 is queued, and so is local
                            // version 4 with m_downloaded false.
                            if (bundleDesc.Version < serverBundleDesc.Version || !bundleDesc.m_downloaded)
                            {
                                // add to list of updates
                                updateList.Add(serverBundleDesc);
                            }
                        }
                        else if (serverBundleDesc.m_flagIndex < 0 || (qfd != null && qfd.GetQuestBool(serverBundleDesc.m_flagIndex)))
                        {
                            // add to list of updates
                            updateList.Add(serverBundleDesc);
                        }
                        // Only the first entry per name enters the server map.
                        if (!m_serverManifestVersionDictionary.ContainsKey(serverBundleDesc.BundleName))
                        {
                            m_serverManifestVersionDictionary.Add(serverBundleDesc.BundleName, serverBundleDesc);    
                        }
                    }
                }

                if(updateList.Count > 0)
                {
                    // Queuing only schedules downloads, so the callbacks below run before any of
                    // these bundles arrive.
                    GetNewBundles(s_serverPath, updateList);
                }
            }
        }
        // Without the server's versions, the bundles on hand are used.
        if (cb != null)
        {
            cb();
        }
        // Sent with DontRequireReceiver, so a target lacking that method is not an error.
        if (m_callbackGO != null && m_callback.Length > 0)
        {
            m_callbackGO.SendMessage(m_callback, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Queues the server's entry even when the bundle is already current; names the server never
    /// listed do nothing.
    /// </summary>
    public void Redownload(string fname)
    {
        List<BundleDesc> updateList = new List<BundleDesc>();

        BundleDesc serverBundleDesc = null;

        if (m_serverManifestVersionDictionary.ContainsKey(fname))
        {
            serverBundleDesc=m_serverManifestVersionDictionary[fname];
            updateList.Add(serverBundleDesc);
        }

        if (updateList.Count > 0)
        {
            GetNewBundles(s_serverPath, updateList);
        }
    }

    /// <summary>
    /// Queues names missing locally but listed by the server, without the quest flag test
    /// CheckVersions applies.
    /// </summary>
    public void CheckForNew(List<string> names)
    {
        List<BundleDesc> updateList = new List<BundleDesc>();

        BundleDesc serverBundleDesc = null;

        foreach (string name in names)
        {
            if (!m_currentManifestVersionDictionary.ContainsKey(name))
            {
                if (m_serverManifestVersionDictionary.ContainsKey(name))
                {
                    serverBundleDesc = m_serverManifestVersionDictionary[name];
                    updateList.Add(serverBundleDesc);
                }
            }
        }

        if (updateList.Count > 0)
        {
            GetNewBundles(s_serverPath, updateList);
        }
    }

    /// <summary>
    /// A queued match moves to the front so it downloads next: a queue of a, b, c asked about c
    /// becomes c, a, b.
    /// </summary>
    public bool WaitingToUpdateBundle(string bundlePath)
    {
        if (bundlePath == m_currentDownloadBundleName)
            return true;

        BundleDesc bd;
        for (int i = 0; i < m_possibleUpdates.Count; ++i)
        {
            bd = m_possibleUpdates[i];
            if (bd.BundleName == bundlePath)
            {
                if (i != 0)
                {
                    // move it to the front of the line!
                    m_possibleUpdates.RemoveAt(i);
                    m_possibleUpdates.Insert(0, bd);
                }
                return true;
            }
        }
        if (m_currentDownloadBundleName == bundlePath)
            return true;
        return false;
    }

    void GetNewBundles(string server, List<BundleDesc> updatelist)
    {
        DebugConsole.Log("There are " + updatelist.Count + " new bundles to download");
        foreach (BundleDesc abVersion in updatelist)
        {
            m_possibleUpdates.Add(abVersion);
        }
        if (m_possibleUpdates.Count > 0)
        {
            SaveManifest();
        }
    }

    /// <summary>
    /// Writes the local map as a JSON array of hashed entries, the shape LoadVersions reads.
    /// </summary>
    private void SaveManifest()
    {
        ArrayList decodedArr = new ArrayList();

        Hashtable ht;
       
        foreach (BundleDesc bundleDesc in m_currentManifestVersionDictionary.Values)
        {
            ht = new Hashtable();
            EditableDataObjectFactory.HashObject(bundleDesc, ht);
            decodedArr.Add(ht);
        }
        
        string json = MiniJSON.jsonEncode(decodedArr);
        
        CFileWriter.SaveTextEncrypted("BundleManifest.txt", json);
    }

    private void MoveAndSaveBundle(BundleDesc bd, byte[] abBytes)
    {
        MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        byte[] hash = md5.ComputeHash(abBytes);

        StringBuilder sb = new StringBuilder();
        for(int i = 0; i < hash.Length; ++i)
        {
            sb.Append(hash[i].ToString("x2"));
        }
        string hashString = sb.ToString();
        // A mismatch drops the bundle: it is logged, not saved and not queued again.
        if (!hashString.Equals(bd.MD5))
        {
            DebugConsole.LogError("MD5s don't match \n" + hashString + "\n" + bd.MD5);
            return;
        }

        string downloadPath = Application.persistentDataPath + DOWNLOAD_DIR + bd.BundleName;
        string bundlePath = Application.persistentDataPath + BUNDLE_DIR + bd.BundleName;
        // Names that resolve outside either folder, such as ../x, are rejected before any file is
        // touched.
        if (!IsInsideDirectory(Application.persistentDataPath + DOWNLOAD_DIR, downloadPath) ||
            !IsInsideDirectory(Application.persistentDataPath + BUNDLE_DIR, bundlePath))
        {
            DebugConsole.LogError("Bundle name is not a valid file name: " + bd.BundleName);
            return;
        }

        DebugConsole.Log("Saving " + bd.BundleName);
        FileInfo file = new FileInfo(downloadPath);
        // Deleted first because OpenWrite does not truncate an existing file.
        if (file != null && file.Exists)
        {
            file.Delete();
        }
        BinaryWriter writer = new BinaryWriter(file.OpenWrite());
        writer.Write(abBytes);
        writer.Close();
        // FileInfo keeps the Exists that it read before the write, and MoveTo checks it.
        file.Refresh();

        FileInfo old = new FileInfo(bundlePath);
        // MoveTo fails when the destination exists, so the old bundle is removed first.
        if (old != null && old.Exists)
        {
            old.Delete();
        }

        file.MoveTo(bundlePath);
        bd.m_downloaded = true;
        
        // An existing entry takes the new version and location through Copy; a new name stores the
        // server's object itself.
        if (m_currentManifestVersionDictionary.ContainsKey(bd.BundleName))
        {
            BundleDesc dictVersion = m_currentManifestVersionDictionary[bd.BundleName];
            dictVersion.Copy(bd);
        }
        else
        {
            m_currentManifestVersionDictionary.Add(bd.BundleName, bd);
        }

        // write new version file
        SaveManifest();

    }

    /// <summary>
    /// Normalises both paths and compares ordinally; the added separator keeps a sibling such as
    /// /files/BundlesOld/x from matching /files/Bundles.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string path)
    {
        string fullBase = Path.GetFullPath(baseDir);
        if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            fullBase += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.Ordinal);
    }

    private IEnumerator CR_ProcessQueue()
    {
        yield return null; // so that other systems have time to instantiate themselves
        BundleDesc bd = null;
        while(true)
        {
            if(m_possibleUpdates.Count > 0)
            {

                bd = m_possibleUpdates[0];
                m_possibleUpdates.RemoveAt(0);
            
                // Set during the download so WaitingToUpdateBundle reports this bundle as pending.
                m_currentDownloadBundleName = bd.BundleName;

                // String.Replace throws if DOWNLOAD_SERVER_URL is null or empty.
                string bundleUrl = bd.BundleLocation.Replace(DOWNLOAD_SERVER_URL, REP_DOWNLOAD_SERVER_URL);

                DebugConsole.Log("Getting new bundle " + bd.BundleName + "\nfrom " + bundleUrl);
                m_currentDownload = new WWW (bundleUrl);
                yield return m_currentDownload;
                if (m_currentDownload.error != null)
                {
                    Debug.LogWarning("Didn't update " + bundleUrl + " because " + m_currentDownload.error);
                }
                else
                {
                    MoveAndSaveBundle(bd, m_currentDownload.bytes);
                }

                m_currentDownload.Dispose();
                m_currentDownload = null;
                m_currentDownloadBundleName = string.Empty;

                yield return null;
            }
            else
            {
                // Cleared on every frame the queue is empty.
                s_downloadingBundles = false;
                
                yield return null;
            }
        }
    }
}
