using UnityEngine;

namespace DataEditor
{
    /// <summary>
    /// An asset that a project's data names by m_resourcename; it is loaded from the project's bundle,
    /// or from Resources, while the project is built.
    /// </summary>
    public class EditableDataObjectAsset
    {
        public string m_resourcename;
        public Object m_asset;

        private CLoadedAsset m_loadedAsset;

        public void LoadAsset(CLoadedAsset loadedAsset)
        {
            m_loadedAsset = loadedAsset;
            m_asset = loadedAsset.LoadSubAsset(m_resourcename);
        }

        public void UnloadAsset()
        {
            m_loadedAsset.UnloadSubAsset(m_asset);
            m_asset = null;
        }
    }
}
