using System.Collections;
using UnityEngine;

/// <summary>
/// Sends the game's requests to its server; the caller runs CR_WWWRequest as a coroutine and waits
/// for its WWWRequestInstance to finish.
/// </summary>
public class WWWManager
{
    public enum WWWState
    {
        Successful,
        Failed
    }

    public class WWWRequestInstance
    {
        public bool m_finished;
        public WWWState m_status;
        public string m_json;
        public ArrayList m_results;
    }

    private static WWWManager s_instance;

    public static WWWManager Singleton
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new WWWManager();
            }
            return s_instance;
        }
    }

    public WWWRequestInstance GetWebRequestInstance()
    {
        return new WWWRequestInstance();
    }

    /// <summary>
    /// Posts the form; the answer must be a JSON array, which fills m_results.
    /// </summary>
    public IEnumerator CR_WWWRequest(string url, WWWForm form, WWWRequestInstance ri)
    {
        WWW www = new WWW(url, form);
        yield return www;

        ri.m_json = www.text;
        ri.m_results = MiniJSON.jsonDecode(ri.m_json) as ArrayList;
        if (www.error != null)
        {
            DebugConsole.LogWarning("Request to " + url + " failed: " + www.error);
        }
        ri.m_status = www.error == null && ri.m_results != null ? WWWState.Successful : WWWState.Failed;
        ri.m_finished = true;
        www.Dispose();
    }
}
