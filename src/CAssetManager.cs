/*
 * Loads projects, which are JSON text assets read through CAssetLoader and built into
 * ProjectObjects by EditableDataObjectFactory, and keeps each in a table keyed by path with a
 * reference count. A first load decodes the text, records the assets created while the project is
 * built, runs PostLoad, then loads every referenced project with priority. Each finished reference
 * reports to ReferencesLoaded, and once all have, PostLoadLate runs and the caller's callback
 * fires. A repeat load of a cached path only raises the count and calls back at once.
 * UnloadProject reverses this when the count reaches zero, recursing into references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CAssetManager : IManagedSingleton
{
    public delegate void ProjectLoadedCallback(DataEditor.ProjectObject po, object param);
    private delegate void ProjectAssetLoadedCallback();

    private static CAssetManager s_instance = null;
    private Hashtable m_loadedProjects;
    private Stack<DataEditor.ProjectObject> m_currentHierarchy;
    private DataEditor.ProjectObject m_currentProject;
    private List< DataEditor.EditableDataObjectAsset > m_currentList;
    /// <summary>
    /// Pool of request parameters; CAssetLoader frees each back here after its callback returns.
    /// </summary>
    public CObjectPool<ProjectCallbackParams> m_projectParamPool;

    private CAssetManager()
    {

    }

    /// <summary>
    /// Clearing the instance makes the next Singleton access build and register a new manager.
    /// </summary>
    void IManagedSingleton.Shutdown()
    {
        s_instance = null;
    }

    public static void Create()
    {
        CAssetManager.s_instance = new CAssetManager();
        CAssetManager.s_instance.Init();
        SingletonManager.RegisterSingleton(CAssetManager.s_instance);
    }

    /// <summary>
    /// Creates the manager on first access.
    /// </summary>
    public static CAssetManager Singleton
    {
        get
        {
            if (s_instance == null)
            {
                Create();
            }
            return s_instance;
        }
    }

    void Init()
    {
        m_currentHierarchy = new Stack<DataEditor.ProjectObject>();
        m_loadedProjects = new Hashtable();
        m_projectParamPool = new CObjectPool<ProjectCallbackParams>();
        m_projectParamPool.Init(50);
    }

    public DataEditor.ProjectObject CurrentProject
    {
        get {  return m_currentProject; }
    }

    // we maintain this stack so child projects have a link to parents
    // like to the current loaded PO
    public void Push(DataEditor.ProjectObject obj)
    {
        m_currentHierarchy.Push(obj);
        m_currentProject = obj;
    }

    /// <summary>
    /// The stack must hold at least one project, as Stack.Pop throws when empty.
    /// </summary>
    public void Pop()
    {
        m_currentHierarchy.Pop();
        if(m_currentHierarchy.Count > 0)
        {
            m_currentProject = m_currentHierarchy.Peek();
        }
        else
        {
            m_currentProject = null;
        }
    }

    /// <summary>
    /// Loads the asset, and while a project is being built also records it in that project's list
    /// so UnloadProject can release it.
    /// </summary>
    public void LoadAsset(DataEditor.EditableDataObjectAsset eda, CLoadedAsset la)
    {
        eda.LoadAsset(la);
        if (m_currentList != null)
        {
            m_currentList.Add(eda);
        }
    }

    /// <summary>
    /// State of one project request, carried through the loader callback; pooled and handed back by
    /// CAssetLoader after LoadedProjectBundleCB returns.
    /// </summary>
    public class ProjectCallbackParams
    {
        public DataEditor.ProjectObject.ProjectLoadedCallback m_callback;
        public object m_parent;
        public DataEditor.Ptr< DataEditor.ProjectObject > m_project;
        public Transform m_transform;
        public object m_param;
    }
    
    /// <summary>
    /// Top-level load with no parent and normal queue order, so the callback gets the loaded
    /// project itself.
    /// </summary>
    public void LoadProject(string filename, DataEditor.ProjectObject.ProjectLoadedCallback cb, ref DataEditor.Ptr<DataEditor.ProjectObject> po, Transform parentTransform, object param = null)
    {
        LoadProject(filename, cb, null, ref po, parentTransform, param);
    }

    /// <summary>
    /// With a parent, the callback receives the parent instead of the loaded project, which is how
    /// child loads report to the project that asked for them.
    /// </summary>
    void LoadProject(string filename, DataEditor.ProjectObject.ProjectLoadedCallback cb, object parent, ref DataEditor.Ptr<DataEditor.ProjectObject> po, Transform transform, object param, bool priority = false)
    {
        // A cached path is counted again and called back before this returns.
        if(m_loadedProjects.ContainsKey(filename))
        {
            DataEditor.ProjectObject existingProject = m_loadedProjects[filename] as DataEditor.ProjectObject;
            existingProject.m_refCnt++;
            po.m_ptr = existingProject;

            if (parent != null)
            {
                cb(parent as DataEditor.ProjectObject, param);
            }
            else
            {
                cb(existingProject, param);
            }
        }
        else
        {
            ProjectCallbackParams cbParam = m_projectParamPool.ReserveObject();

            cbParam.m_callback = cb;
            cbParam.m_parent = parent;
            cbParam.m_project = po;
            cbParam.m_transform = transform;
            cbParam.m_param = param;
            CAssetLoader.Singleton.LoadAsset(filename, LoadedProjectBundleCB, cbParam, priority );
        }
    }
    /// <summary>
    /// Runs once per loader request with the loaded entry; whether a project is built depends on
    /// this table, not on the loader cache.
    /// </summary>
    private void LoadedProjectBundleCB( CLoadedAsset asset, object param )
    {
        // Two requests for one path queued before either finished both reach here, and the second
        // finds the project the first built; e.g. loader count 2 and project count 1 become 1 and
        // 2.
        if (m_loadedProjects.ContainsKey(asset.m_assetPathStr))
        {
            DataEditor.ProjectObject existingProject = m_loadedProjects[asset.m_assetPathStr] as DataEditor.ProjectObject;
            ProjectCallbackParams cbParam = param as ProjectCallbackParams;

            cbParam.m_project.m_ptr = existingProject;

            existingProject.m_refCnt++;
            // The project keeps the loader reference of its first load.
            CAssetLoader.Singleton.Unload(asset);
            DataEditor.ProjectObject.ProjectLoadedCallback cb = cbParam.m_callback;
            if (cb != null)
            {
                cb((cbParam.m_parent ?? existingProject) as DataEditor.ProjectObject, cbParam.m_param);
            }
            
            return;
        }

        TextAsset textAsset = asset.m_asset as TextAsset;
        

        ProjectCallbackParams cbp = param as ProjectCallbackParams;
        // Exposes the loader entry to the factory while objects are created from it.
        EditableDataObjectFactory.m_currentLoadedAsset = asset;
        // Each project gets a new list, which records its assets until its PostLoad has run.
        m_currentList = new List<DataEditor.EditableDataObjectAsset>();
        if (textAsset != null)
        {
            string jsonString = textAsset.text;
            

            Hashtable hashTable = MiniJSON.jsonDecode(jsonString) as Hashtable;
            DataEditor.ProjectObject project = EditableDataObjectFactory.CreateObject(hashTable, null, null, null, -1, -1) as DataEditor.ProjectObject;
            project.m_loadedAsset = asset;

            project.m_refCnt++;
            project.m_callback = cbp.m_callback;
            // The project keeps this same list object, so assets added through LoadAsset up to the
            // end of PostLoad end up in it.
            project.m_referencedAssets = Singleton.GetAssetList();
            // Either the parent or the project itself; this is what the project's callback
            // receives.
            project.m_param = cbp.m_parent == null ? project : cbp.m_parent;
            // Registered before references load, so a reference leading back to this path hits the
            // cache instead of loading again.
            m_loadedProjects.Add(asset.m_assetPathStr, project);

            EditableDataObjectFactory.FixupPointers();

            project.PostLoad(cbp.m_transform);
            m_currentList = null;
            cbp.m_project.m_ptr = project;

            DataEditor.ProjectObject.ProjectLoadedCallback cb = null;
            // Each reference loads with priority and this project as parent, and ReferencesLoaded
            // counts completions. References already cached call back inside this loop.
            if (project.m_referencedProjects != null && project.m_referencedProjects.Count > 0)
            {
                project.m_referencedProjectObjects = new List<DataEditor.Ptr<DataEditor.ProjectObject>>();
                for (int n = 0; n < project.m_referencedProjects.Count; ++n)
                {
                    DataEditor.Ptr<DataEditor.ProjectObject> p = new DataEditor.Ptr<DataEditor.ProjectObject>();
                    project.m_referencedProjectObjects.Add(p);
                    
                    cb = new DataEditor.ProjectObject.ProjectLoadedCallback(ReferencesLoaded);
                    LoadProject(project.m_referencedProjects[n].m_resourcename, cb, project, ref p, cbp.m_transform, cbp.m_param, true);
                }
            }
            else
            {
                    project.PostLoadLate();
                    if (project.m_callback != null)
                    {
                        project.m_callback(project.m_param as DataEditor.ProjectObject, cbp.m_param);
                    }

            }
        }
        else
        {
            DebugConsole.LogError("No Asset Loaded for " + asset.m_assetPathStr + " continuing with loading sequence");
            // Calls back with the parent so a waiting parent's count still advances; for a
            // top-level request the callback gets null.
            object parent = cbp.m_parent;
            if (cbp != null)
            {
                if (cbp.m_callback != null)
                {
                    cbp.m_callback(parent as DataEditor.ProjectObject, cbp.m_param);
                }
            }
        }
    }

    /// <summary>
    /// Fires PostLoadLate and the project callback once the count reaches the number of references,
    /// e.g. on the third completion of three.
    /// </summary>
    private static void ReferencesLoaded(DataEditor.ProjectObject po, object param)
    {
        po.m_loadedReferenceProjects++;
        if (po.m_referencedProjects == null || po.m_loadedReferenceProjects >= po.m_referencedProjects.Count)
        {
            po.PostLoadLate();
            if (po.m_callback != null)
            {
                po.m_callback(po.m_param as DataEditor.ProjectObject, param);
            }
        }
    }

    /// <summary>
    /// Drops one reference; only at zero are referenced projects, recorded assets and the loader
    /// entry released and the objects destroyed. When po is null, the cached project is used.
    /// </summary>
    public void UnloadProject(string filename, DataEditor.ProjectObject po)
    {
        DataEditor.ProjectObject domainPO = null;
        if (m_loadedProjects.ContainsKey(filename))
        {
            domainPO = m_loadedProjects[filename] as DataEditor.ProjectObject;
            domainPO.m_refCnt--;
            if (domainPO.m_refCnt <= 0)
            {
                m_loadedProjects.Remove(filename);
            }
            if (po == null)
            {
                po = domainPO;
            }
        }

        if (po != null && domainPO != null && domainPO.m_refCnt <= 0)
        {
            if (po.m_referencedProjects != null)
            {
                for (int i = 0; i < po.m_referencedProjects.Count; ++i)
                {
                    // Relies on m_referencedProjectObjects having been built in the same order as
                    // m_referencedProjects.
                    UnloadProject(po.m_referencedProjects[i].m_resourcename, po.m_referencedProjectObjects[i].m_ptr);
                }
            }

            if (domainPO.m_referencedAssets != null)
            {
                for (int i = 0; i < domainPO.m_referencedAssets.Count; ++i)
                {
                    domainPO.m_referencedAssets[i].UnloadAsset();
                }
                domainPO.m_referencedAssets.Clear();
            }

            po.Unload();

            if (po.m_loadedAsset != null)
            {
                CAssetLoader.Singleton.Unload(domainPO.m_loadedAsset);
                po.m_loadedAsset = null;
            }
            EditableDataObjectFactory.DestroyObjects(po);
        }
    }

    /// <summary>
    /// Keys are copied first because UnloadProject removes from the table, which cannot change
    /// while being enumerated. Each key is unloaded until its count reaches zero, e.g. three calls
    /// for a count of 3, and keys removed by a nested unload are skipped.
    /// </summary>
    public void UnloadAll()
    {
        // make a copy
        List<string> keys = new List<string>();
        List<DataEditor.ProjectObject> pos = new List<DataEditor.ProjectObject>();
        foreach(DictionaryEntry de in m_loadedProjects)
        {
            var key = de.Key as string;
            var value = de.Value as DataEditor.ProjectObject;
            keys.Add(key);
            pos.Add(value);
        }
        for (int i = 0; i < keys.Count; ++i)
        {
            while (m_loadedProjects.ContainsKey(keys[i]))
            {
                this.UnloadProject(keys[i], pos[i]);
            }
        }
    }

    /// <summary>
    /// Null except while LoadedProjectBundleCB is building a project.
    /// </summary>
    public List<DataEditor.EditableDataObjectAsset> GetAssetList()
    {
        return m_currentList;
    }


}
