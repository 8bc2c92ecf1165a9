/*
 * Builds HTTP GET requests that use one timeout for both connecting and reading. Reads whole
 * response bodies into memory and stops once a body passes a byte cap. The feed and image
 * downloads below go through GetBytes.
 */
using System.IO;
using System.Net;

namespace RallaLio
{
    // Web delgado para o launcher: GET simples com TLS 1.2 e limite de bytes
    internal static class Http
    {
        public static HttpWebRequest Request(string url, int timeoutMs)
        {
            // TLS 1.2 is OR-ed into the process-wide setting, so protocol flags already set stay
            // on. A failure here is swallowed, and the request goes ahead with whatever is set.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "RallaLioUpdater/1.0";
            req.AllowAutoRedirect = false;
            return req;
        }

        public static byte[] GetBytes(string url, int timeoutMs, int maxBytes)
        {
            HttpWebRequest req = Request(url, timeoutMs);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[64 * 1024];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // The check runs after each write, so reading stops within one 64 KiB chunk
                    // past the cap and nothing is returned. A body of exactly maxBytes is still
                    // returned.
                    if (ms.Length > maxBytes) throw new IOException("resposta grande demais");
                }
                return ms.ToArray();
            }
        }
    }
}
