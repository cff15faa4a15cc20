using System.IO;
using System.Net;

namespace Redux.Launcher
{
    /// <summary>
    /// The update server over HTTP: a name is fetched from the update URL followed by that name.
    /// Failures stay WebException, which the session and the downloader tell apart.
    /// </summary>
    public sealed class HttpSource : IUpdateSource
    {
        private readonly string m_baseUrl, m_userAgent;

        private HttpSource(string baseUrl, string userAgent)
        {
            m_baseUrl = baseUrl;
            m_userAgent = userAgent;
        }

        public static HttpSource For(string baseUrl, string userAgent)
        {
            return new HttpSource(baseUrl, userAgent);
        }

        public byte[] Get(string name)
        {
            return Fetch(Request(name));
        }

        public byte[] GetRange(string name, long offset, int count)
        {
            HttpWebRequest req = Request(name);
            req.AddRange(offset, offset + count - 1);
            return Fetch(req);
        }

        private HttpWebRequest Request(string name)
        {
            var req = (HttpWebRequest)WebRequest.Create(m_baseUrl + name);
            req.UserAgent = m_userAgent;
            return req;
        }

        private static byte[] Fetch(HttpWebRequest req)
        {
            using (WebResponse resp = req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
