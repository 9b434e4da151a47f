using System.Collections.Generic;
using UnityEngine;

namespace DataEditor
{
    /// <summary>
    /// The root object of a project file. CAssetManager loads it, shares it by reference count, loads
    /// its sub-projects and calls PostLoad, PostLoadLate and Unload, which project classes fill in.
    /// </summary>
    public class ProjectObject
    {
        public delegate void ProjectLoadedCallback(ProjectObject po, object param);

        public List<ProjectReference> m_referencedProjects;

        public List<Ptr<ProjectObject>> m_referencedProjectObjects;
        public List<EditableDataObjectAsset> m_referencedAssets;
        public int m_refCnt;
        public int m_loadedReferenceProjects;
        public CLoadedAsset m_loadedAsset;
        public ProjectLoadedCallback m_callback;
        public object m_param;

        public virtual void PostLoad(Transform parent)
        {
        }

        public virtual void PostLoadLate()
        {
        }

        public virtual void Unload()
        {
        }
    }
}
