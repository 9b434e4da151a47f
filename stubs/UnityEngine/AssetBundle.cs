// Stand-in for Unity's UnityEngine: AssetBundle and its requests. A bundle is a zip archive; each entry
// is an asset named by its file name without its extension, and a *.prefab entry is the main asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        ZipArchive m_archive;
        Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        /// <summary>Null when the bytes are no bundle.</summary>
        internal static AssetBundle Open(byte[] bytes)
        {
            try
            {
                return new AssetBundle { m_archive = new ZipArchive(new MemoryStream(bytes)) };
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        public static AssetBundleCreateRequest CreateFromMemory(byte[] binary)
        {
            return new AssetBundleCreateRequest(Open(binary));
        }

        public Object mainAsset
        {
            get { return Load(entry => entry.Name.EndsWith(".prefab")); }
        }

        public Object Load(string name)
        {
            return Load(entry => Path.GetFileNameWithoutExtension(entry.Name) == name);
        }

        public AssetBundleRequest LoadAsync(string name, Type type)
        {
            Object asset = Load(name);
            return new AssetBundleRequest(type.IsInstanceOfType(asset) ? asset : null);
        }

        /// <summary>Drops the archive, so later loads find nothing; true also frees what was loaded.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            m_archive = null;
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_loaded.Values)
                {
                    asset.m_destroyed = true;
                }
            }
        }

        Object Load(Func<ZipArchiveEntry, bool> match)
        {
            ZipArchiveEntry entry = m_archive == null ? null : m_archive.Entries.FirstOrDefault(match);
            if (entry == null)
            {
                return null;
            }
            Object asset;
            if (!m_loaded.TryGetValue(entry.FullName, out asset))
            {
                asset = m_loaded[entry.FullName] = Resources.Asset(entry.Name, () =>
                {
                    using (Stream stream = entry.Open())
                    {
                        MemoryStream copy = new MemoryStream();
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                });
            }
            return asset;
        }
    }

    // The requests are done at once.
    public class AssetBundleRequest
    {
        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }

        public Object asset { get; private set; }

        public bool isDone
        {
            get { return true; }
        }
    }

    public class AssetBundleCreateRequest
    {
        internal AssetBundleCreateRequest(AssetBundle assetBundle)
        {
            this.assetBundle = assetBundle;
        }

        public AssetBundle assetBundle { get; private set; }

        public bool isDone
        {
            get { return true; }
        }
    }
}
