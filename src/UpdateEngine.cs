using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RallaLio
{
    // Conversa com um espelho: manifesto assinado, o próprio launcher e os blobs
    // do cliente. Roda fora da thread da janela.
    internal sealed class UpdateEngine
    {
        public readonly string BaseUrl;
        public Manifest Manifest;
        public string ManifestText;
        public string[] TrustedKeys = LauncherKeys.Public;
        public int RequestTimeoutMs = 8000;
        readonly string tempDir;

        public UpdateEngine(string baseUrl, string tempDir)
        {
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            this.tempDir = tempDir;
        }

        /// <summary>
        /// Network failures are tried again up to attempts times in all; a text that does not
        /// verify throws InvalidDataException, as does a malformed one (Manifest.Parse).
        /// </summary>
        public Manifest FetchManifest(int attempts)
        {
            string text = null;
            for (int i = 1; text == null; i++)
            {
                try { text = new UTF8Encoding(false).GetString(Http.GetBytes(BaseUrl + "manifest.txt", RequestTimeoutMs, 16 * 1024 * 1024)); }
                catch (Exception) { if (i >= attempts) throw; }
            }
            if (!ManifestSignature.Verify(text, TrustedKeys))
                throw new InvalidDataException("O manifesto do servidor não tem uma assinatura válida. Avise a equipe.");
            Manifest = Manifest.Parse(text);
            ManifestText = text;
            return Manifest;
        }

        /// <summary>
        /// The running file is moved to exePath + ".old" and the checked download takes its place;
        /// on any failure the old file is put back.
        /// </summary>
        public bool TrySelfUpdate(string exePath)
        {
            string old = exePath + ".old";
            bool moved = false;
            try
            {
                byte[] data = Http.GetBytes(BaseUrl + Manifest.UpdaterName, RequestTimeoutMs, 64 * 1024 * 1024);
                string sha;
                using (SHA256 h = Util.NewSha()) sha = Util.Hex(h.ComputeHash(data));
                if (data.Length != Manifest.UpdaterSize || sha != Manifest.UpdaterSha) return false;
                string tmp = Path.Combine(tempDir, "RallaLio-Updater.new");
                File.WriteAllBytes(tmp, data);
                if (File.Exists(old)) File.Delete(old);
                File.Move(exePath, old);
                moved = true;
                File.Move(tmp, exePath);
                return true;
            }
            catch
            {
                try { if (moved && !File.Exists(exePath)) File.Move(old, exePath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Files of the manifest that are missing, of another size or of another hash under root;
        /// a kept file that exists is left alone. Progress gets the bytes of each file once.
        /// </summary>
        public List<ManifestEntry> Check(string root, HashCache cache, Action<long> progress, Func<bool> cancelled)
        {
            List<ManifestEntry> fetch = new List<ManifestEntry>();
            foreach (ManifestEntry e in Manifest.Files)
            {
                FileInfo fi = new FileInfo(Util.ToLocal(root, e.Path));
                string sha = null;
                if (fi.Exists && !e.Keep && fi.Length == e.Size)
                {
                    long ticks = fi.LastWriteTimeUtc.Ticks;
                    sha = cache.Get(e.Path, fi.Length, ticks);
                    if (sha == null)
                    {
                        sha = Util.HashFile(fi.FullName, progress, cancelled);
                        cache.Set(e.Path, fi.Length, ticks, sha);
                    }
                    else progress(e.Size);
                }
                else progress(e.Size);
                if (!fi.Exists || (!e.Keep && sha != e.Sha)) fetch.Add(e);
            }
            cache.Save();
            return fetch;
        }

        /// <summary>
        /// Each blob is downloaded and unpacked in tempDir and moves into place only when size and
        /// hash match; a bad one throws and leaves the old file. Then the cleanup rules delete
        /// matching files that the manifest doesn't list. Progress counts blob bytes.
        /// </summary>
        public void Update(string root, List<ManifestEntry> fetch, HashCache cache, Action<long> progress, Func<bool> cancelled)
        {
            string blobs = Manifest.BlobBase.Length > 0 ? Manifest.BlobBase : BaseUrl;
            if (!blobs.EndsWith("/")) blobs += "/";
            byte[] buf = new byte[64 * 1024];
            try
            {
                foreach (ManifestEntry e in fetch)
                {
                    string gz = Path.Combine(tempDir, e.Sha + ".gz"), tmp = Path.Combine(tempDir, e.Sha);
                    try
                    {
                        using (HttpWebResponse resp = (HttpWebResponse)Http.Request(blobs + Manifest.BlobPath(e.Sha), RequestTimeoutMs).GetResponse())
                        using (Stream s = resp.GetResponseStream())
                        using (FileStream fs = File.Create(gz))
                        {
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (cancelled()) throw new OperationCanceledException();
                                fs.Write(buf, 0, n);
                                progress(n);
                            }
                        }
                        using (GZipStream z = new GZipStream(File.OpenRead(gz), CompressionMode.Decompress))
                        using (FileStream fs = File.Create(tmp))
                            z.CopyTo(fs);
                        if (new FileInfo(tmp).Length != e.Size || Util.HashFile(tmp, null, cancelled) != e.Sha)
                            throw new InvalidDataException("Arquivo corrompido no download: " + e.Path + ". Tente de novo.");
                        string dest = Util.ToLocal(root, e.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(tmp, dest);
                        FileInfo fi = new FileInfo(dest);
                        cache.Set(e.Path, fi.Length, fi.LastWriteTimeUtc.Ticks, e.Sha);
                    }
                    finally
                    {
                        File.Delete(gz);
                        File.Delete(tmp);
                    }
                }
            }
            finally { cache.Save(); }

            HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestEntry e in Manifest.Files) listed.Add(e.Path);
            List<Regex> rules = new List<Regex>();
            foreach (CleanupRule r in Manifest.Cleanup) rules.Add(Util.GlobToRegex(r.Pattern));
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/');
                if (listed.Contains(rel)) continue;
                foreach (Regex re in rules)
                    if (re.IsMatch(rel)) { File.Delete(f); break; }
            }
        }
    }
}
