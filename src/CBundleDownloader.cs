/*
 * Downloads bundles by name from a fixed server prefix into a download folder under Unity's
 * persistent data path, copies each into a bundle folder, then deletes the downloaded copy. Init
 * registers the first instance as the singleton. StartUpdates must run before ProcessQueue,
 * because it sets the two directories that every file path is built from. ProcessQueue takes queue
 * entries one at a time and writes a sentinel file around the download and another around the
 * copy, so an interrupted step leaves a file naming its bundle. WaitingToUpdateBundle reads the
 * same queue and current name to report pending work.
 */
using System;
using System.IO;
using UnityEngine;

using System.Collections;
using System.Collections.Generic;

public class CBundleDownloader : MonoBehaviour
{
    public class CTempVersionClass
    {
        public int          m_id;
        public string       m_bundleName;
    }
    
    /// <summary>
    /// Non-generic queue of boxed KeyValuePair&lt;string, CTempVersionClass&gt; items; ProcessQueue
    /// and WaitingToUpdateBundle cast every item to that type, so any other item type throws
    /// InvalidCastException.
    /// </summary>
    private Queue           m_possibleUpdates;
    private DirectoryInfo   m_downloadDir;
    private DirectoryInfo   m_bundleDir;
    private WWW             m_currentDownload = null;
    /// <summary>
    /// Holds the bundle being processed until its copy step ends, so WaitingToUpdateBundle still
    /// answers true during the copy; empty when idle.
    /// </summary>
    private string          m_currentDownloadBundleName = string.Empty;

    /// <summary>
    /// Both folder names end with a slash, so the directory paths built from them end with one and
    /// file names are appended straight onto FullName.
    /// </summary>
    private static string   DOWNLOAD_DIR = "BundleDownloads/";
    private static string   BUNDLE_DIR = "Bundles/";
    private static string   DOWNLOAD_SENTINEL_FILE = "DownloadSentinel.snt";
    private static string   COPY_SENTINEL_FILE = "CopySentinel.snt";

    private static string   ENVIRONMENT = "Internal";
    private static string   DOWNLOAD_SERVER_URL = "https://bundles.example/Bundles/" + ENVIRONMENT + "/android/";

    private static CBundleDownloader s_instance = null;
    
    public static CBundleDownloader Singleton
    {
        get { return s_instance; }
    }
    
    public void Init()
    {
        // Only the first caller becomes the singleton; later calls return without resetting their
        // own fields.
        if(s_instance != null)
            return;
           
        s_instance = this;
    
        m_currentDownload = null;
        m_currentDownloadBundleName = string.Empty;
    }
    
    void Update()
    {
        if(m_currentDownload != null)
        {
            Debug.Log("Downloading ( " + m_currentDownload.progress + " ) " + m_currentDownload.url);
        }
    }
    
    public void StartUpdates()
    {
        m_downloadDir = new DirectoryInfo(Application.persistentDataPath + "/" + DOWNLOAD_DIR);
        if(!m_downloadDir.Exists)
            m_downloadDir.Create();
    
        m_bundleDir = new DirectoryInfo(Application.persistentDataPath + "/" + BUNDLE_DIR);
        if(!m_bundleDir.Exists)
            m_bundleDir.Create();

        LoadVersionFile();
    }
    
    IEnumerator ProcessQueue() 
    {
        yield return null; // so that other systems have time to instantiate themselves

        // A download sentinel left from an earlier run means that download never finished;
        // removing it keeps WriteSentinel below from finding one already present.
        FileInfo sentFile = new FileInfo(m_downloadDir.FullName + DOWNLOAD_SENTINEL_FILE);
        if (sentFile.Exists)
            DeleteSentinel(DOWNLOAD_SENTINEL_FILE);
            
        while(m_possibleUpdates.Count > 0)
        {
            KeyValuePair<string, CTempVersionClass> pair = (KeyValuePair<string, CTempVersionClass>)m_possibleUpdates.Dequeue();

            WriteSentinel(DOWNLOAD_SENTINEL_FILE, pair.Value.m_bundleName);
            
            string bundleUrl = DOWNLOAD_SERVER_URL + pair.Value.m_bundleName;
            m_currentDownloadBundleName = pair.Value.m_bundleName;
            Debug.Log("Downloading " + bundleUrl);

            bool written = false;
            m_currentDownload = new WWW (bundleUrl);
            yield return m_currentDownload;
            // A failed download is only logged: written stays false, so the copy step is skipped
            // and the entry is not queued again.
            if (m_currentDownload.error != null)
            {
                Debug.LogWarning("Didn't update " + bundleUrl + " because " + m_currentDownload.error);
            }
            else
            {
                written = WriteBundle(pair.Value.m_bundleName, m_currentDownload.bytes);
            }

            m_currentDownload.Dispose();
            m_currentDownload = null;

            DeleteSentinel(DOWNLOAD_SENTINEL_FILE);

            yield return null;

            // The copy runs in a fixed order: mark, copy into the bundle folder, record the
            // version, remove the downloaded file, unmark. A leftover copy sentinel therefore
            // names a bundle whose copy or cleanup was cut short.
            if (written)
            {
                WriteSentinel(COPY_SENTINEL_FILE, pair.Value.m_bundleName);
                CopyBundle(pair.Value.m_bundleName);
                UpdateVersionFile(pair.Key, pair.Value);
                DeleteBundle(pair.Value.m_bundleName);
                DeleteSentinel(COPY_SENTINEL_FILE);
            }
            m_currentDownloadBundleName = string.Empty;

            yield return null;
        }
    }
    
    /// <summary>
    /// True when bundlePath is the bundle being processed or exactly matches, case-sensitively, the
    /// name of any entry still queued.
    /// </summary>
    public bool WaitingToUpdateBundle(string bundlePath)
    {
        if (bundlePath == m_currentDownloadBundleName)
            return true;

        foreach(KeyValuePair<string, CTempVersionClass> pair in m_possibleUpdates)
        {
            if(pair.Value.m_bundleName == bundlePath)
                return true;
        }

        return false;
    }
    
    private void WriteSentinel(string filename, string bundleName)
    {
        Debug.Log("Writing sentinel file " + filename + " : " + bundleName);

        FileInfo sentFile = new FileInfo(m_downloadDir.FullName + filename);
        // An existing sentinel is only reported; the file is then opened and written again.
        if(sentFile.Exists)
        {
            Debug.LogError("The sentinel file already exists! " + sentFile.FullName);
        }
        
        using (TextWriter tw = new StreamWriter(sentFile.OpenWrite()))
        {
            tw.WriteLine(bundleName);
        }
    }

    private void DeleteSentinel(string filename)
    {
        FileInfo sentFile = new FileInfo(m_downloadDir.FullName + filename);
        if(!sentFile.Exists)
        {
            Debug.LogError("The sentinel file doesn't exist! " + sentFile.FullName);
        }
        else
        {
            sentFile.Delete();
        }
    }
    
    /// <summary>
    /// Writes the bytes at the bundle's relative path in the download folder and returns true; IO
    /// failures surface as exceptions instead.
    /// </summary>
    private bool WriteBundle(string bundleName, byte[] abBytes)
    {
        Debug.Log("Writing bundle " + bundleName + " to " + m_downloadDir.FullName);
                
        float time = Time.realtimeSinceStartup;

        // Names with folders need their parent created first; ui/menu.bundle gives dirName ui.
        // Only the last slash matters, and Create also makes any missing folders above it.
        if(bundleName.Contains("/"))
        {
            int lastIndex = bundleName.LastIndexOf("/");
            string dirName = bundleName.Substring(0, lastIndex);
            Debug.Log("Checking directory: " + m_downloadDir.FullName + dirName);
            
            DirectoryInfo directory = new DirectoryInfo(m_downloadDir.FullName + dirName);
            if(!directory.Exists)
            {
                Debug.Log("Creating directory: " + m_downloadDir.FullName + dirName);
                directory.Create();
            }
        }
        
        FileInfo file = new FileInfo(m_downloadDir.FullName + bundleName);
        // Deleted first because OpenWrite does not truncate, so a shorter new bundle would
        // otherwise keep the old one's trailing bytes.
        if(file.Exists)
        {
            file.Delete();
        }
        
        using (BinaryWriter writer = new BinaryWriter(file.OpenWrite()))
        {
            writer.Write(abBytes);
        }
        
        float timeTaken = Time.realtimeSinceStartup - time;
        Debug.Log("Write out of " + file.Name + " took " + timeTaken.ToString() + " sceonds");

        return true;
    }
    
    private void DeleteBundle(string bundleName)
    {
        System.IO.File.Delete(m_downloadDir.FullName + bundleName);
    }

    private bool CopyBundle(string bundleName)
    {
        Debug.Log("Copying bundle " + bundleName + " to " + m_bundleDir.FullName);
                
        float time = Time.realtimeSinceStartup;

        if(bundleName.Contains("/"))
        {
            int lastIndex = bundleName.LastIndexOf("/");
            string dirName = bundleName.Substring(0, lastIndex);
            Debug.Log("Checking directory: " + m_bundleDir.FullName + dirName);
            
            DirectoryInfo directory = new DirectoryInfo(m_bundleDir.FullName + dirName);
            if(!directory.Exists)
            {
                Debug.Log("Creating directory: " + m_bundleDir.FullName + dirName);
                directory.Create();
            }
        }

        string sourcePath = m_downloadDir.FullName + bundleName;
        string destPath = m_bundleDir.FullName + bundleName;
        
        // Overwrite is true, so an existing bundle of the same name is replaced.
        System.IO.File.Copy(sourcePath, destPath, true);
        
        float timeTaken = Time.realtimeSinceStartup - time;
        Debug.Log("Copy of " + bundleName + " took " + timeTaken.ToString() + " sceonds");

        return true;
    }
    
    private void UpdateVersionFile(string key, CTempVersionClass abVersion)
    {
    }

    private void LoadVersionFile()
    {
    }

    private void WriteVersionFile()
    {
    }

    /// <summary>
    /// Drops a leading slash: /storage/files/Bundles/ becomes storage/files/Bundles/. The path
    /// always holds at least the added slash and folder name, so reading its first character cannot
    /// go out of range.
    /// </summary>
    public static string GetBundleDirectory()
    {
        String path = Application.persistentDataPath + "/" + BUNDLE_DIR;
        if(path[0] == '/')
        {
            path = path.Substring(1);
        }

        return path;
    }


}
