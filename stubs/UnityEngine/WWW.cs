// Stand-in for Unity's UnityEngine: WWW and WWWForm. file:// reads a local file; http:// does a real
// GET, or a POST of the form's fields. A request completes in its constructor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace UnityEngine
{
    public class WWWForm
    {
        internal List<KeyValuePair<string, string>> m_fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            m_fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }

    public class WWW : IDisposable
    {
        static HttpClient s_client = new HttpClient();
        AssetBundle m_assetBundle;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            bytes = new byte[0];
            try
            {
                if (url.StartsWith("file://"))
                {
                    bytes = File.ReadAllBytes(url.Substring("file://".Length));
                    return;
                }
                HttpRequestMessage request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url);
                if (form != null)
                {
                    request.Content = new FormUrlEncodedContent(form.m_fields);
                }
                using (HttpResponseMessage response = s_client.Send(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    bytes = response.Content.ReadAsByteArrayAsync().Result;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public string url { get; private set; }

        /// <summary>Null on success, the reason otherwise.</summary>
        public string error { get; private set; }

        public byte[] bytes { get; private set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        /// <summary>
        /// Fixed at 1 in this stub; Unity's WWW reports the download's progress from 0 to 1.
        /// </summary>
        public float progress
        {
            get { return 1f; }
        }

        /// <summary>Null when the answer is no bundle.</summary>
        public AssetBundle assetBundle
        {
            get { return m_assetBundle ?? (m_assetBundle = AssetBundle.Open(bytes)); }
        }

        public void Dispose()
        {
        }
    }
}
