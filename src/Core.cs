/*
 * Reads, writes and checks a tab-separated update manifest that lists files by SHA-256, size and
 * compressed size, plus header lines for mirrors, feed, allowed hosts and cleanup globs. Signed
 * text is checked by ManifestSignature.Verify against the embedded public keys, while
 * Manifest.Parse skips the trailing "sig" line because it has no case for that key. Parse rejects
 * unsafe input through the Util validators. Util.HashFile produces the same 64-char lowercase hex
 * that entries and HashCache store. HashCache keeps a digest per relative path and returns it only
 * while the file's size and timestamp stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RallaLio
{
    // ------------------------------------------------------------------
    // Manifesto: linhas de cabeçalho (name, version, mirror, ...) e uma linha
    // por arquivo: F<tab>sha<tab>tamanho<tab>z<tab>flags<tab>caminho
    // ------------------------------------------------------------------
    public sealed class ManifestEntry
    {
        /// <summary>
        /// Parse accepts only paths that pass Util.IsSafeRelativePath, so a stored path never has a
        /// backslash, colon, leading slash, empty segment or dot segment.
        /// </summary>
        public string Path; // relativo, forward-slash
        public long Size;
        public string Sha;  // sha256 lowercase hex
        public long Z;      // tamanho do blob gzip publicado
        public bool Keep;   // preservar ao atualizar (ex.: fe.ini, Logins.ini)
    }

    // Regra de limpeza: identificador + padrão glob.
    public sealed class CleanupRule
    {
        /// <summary>
        /// Parse keeps a rule only when Util.IsCleanupRule accepts both fields; a bad cleanup line
        /// is dropped without failing the manifest.
        /// </summary>
        public string Id;      // ex.: ACPLinkages
        public string Pattern; // ex.: AC/Soundplugin/Linkages/
    }

    public sealed class Manifest
    {
        public const string Header = "RALLALIO-MANIFEST 1";
        /// <summary>
        /// Name, Version and Generated keep these defaults when the text has no matching header
        /// line, and ToText always writes all three lines back.
        /// </summary>
        public string Name = "L2 Telvitor";
        public string Version = "";
        public string Generated = "";
        public string UpdaterName = "";
        public string UpdaterSha = "";
        public long UpdaterSize;
        public string ShortcutName = "";
        public string ShortcutTarget = "";
        public List<string> Mirrors = new List<string>();
        /// <summary>
        /// Header URLs are kept only if Util.IsHttpsUrl accepts them, so non-https or malformed
        /// mirror, blob and feed lines are ignored.
        /// </summary>
        public string BlobBase = "";     // opcional: base de objetos (CAS)
        public string FeedUrl = "";      // feed de notícias (https://)
        /// <summary>
        /// Parse stores hosts lowercased, which is the form Util.HostAllowed compares against.
        /// </summary>
        public List<string> AllowedHosts = new List<string>();
        public List<CleanupRule> Cleanup = new List<CleanupRule>();
        public List<ManifestEntry> Files = new List<ManifestEntry>();

        /// <summary>
        /// Fans blobs out by the first two hex characters; e.g. a sha starting "ab12" maps to
        /// "blobs/ab/ab12….gz". The sha needs at least two characters, which Parse ensures through
        /// IsSha for entries.
        /// </summary>
        public static string BlobPath(string sha)
        {
            return "blobs/" + sha.Substring(0, 2) + "/" + sha + ".gz";
        }

        /// <summary>
        /// Both totals are recomputed on every access by summing all entries, so they reflect later
        /// edits to Files.
        /// </summary>
        public long TotalSize { get { long t = 0; foreach (var f in Files) t += f.Size; return t; } }
        public long TotalZ { get { long t = 0; foreach (var f in Files) t += f.Z; return t; } }

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            // CRs are stripped first so CRLF and LF manifests split into identical lines.
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header)
                throw new InvalidDataException("Manifest invalido (cabecalho ausente).");
            for (int i = 1; i < lines.Length; i++)
            {
                string ln = lines[i];
                // Blank lines and lines starting with '#' are skipped. Keys with no case,
                // including "sig", fall through the switch and are ignored.
                if (ln.Length == 0 || ln[0] == '#') continue;
                string[] p = ln.Split('\t');
                switch (p[0])
                {
                    case "name": if (p.Length > 1) m.Name = p[1]; break;
                    case "version": if (p.Length > 1) m.Version = p[1]; break;
                    case "generated": if (p.Length > 1) m.Generated = p[1]; break;
                    case "updater":
                        // The updater line is ignored unless it has all three fields. A
                        // non-numeric size makes long.Parse throw a FormatException out of Parse.
                        if (p.Length >= 4) { m.UpdaterSha = p[1]; m.UpdaterSize = long.Parse(p[2], CultureInfo.InvariantCulture); m.UpdaterName = p[3]; }
                        break;
                    case "shortcut":
                        if (p.Length >= 3) { m.ShortcutName = p[1]; m.ShortcutTarget = p[2]; }
                        break;
                    case "mirror": if (p.Length > 1 && Util.IsHttpsUrl(p[1])) m.Mirrors.Add(p[1]); break;
                    case "blobs": if (p.Length > 1 && Util.IsHttpsUrl(p[1])) m.BlobBase = p[1]; break;
                    case "feed": if (p.Length > 1 && Util.IsHttpsUrl(p[1])) m.FeedUrl = p[1]; break;
                    case "allow": if (p.Length > 1 && Util.IsHostName(p[1])) m.AllowedHosts.Add(p[1].ToLowerInvariant()); break;
                    case "cleanup":
                        if (p.Length >= 3 && Util.IsCleanupRule(p[1], p[2]))
                            m.Cleanup.Add(new CleanupRule { Id = p[1], Pattern = p[2] });
                        break;
                    case "F":
                        // The error reports i + 1, the 1-based line number within the whole text,
                        // header included.
                        if (p.Length < 6) throw new InvalidDataException("Linha invalida no manifest: " + (i + 1));
                        var e = new ManifestEntry
                        {
                            Sha = p[1], Size = long.Parse(p[2], CultureInfo.InvariantCulture),
                            Z = long.Parse(p[3], CultureInfo.InvariantCulture), Keep = p[4].IndexOf('k') >= 0, Path = p[5]
                        };
                        // One unsafe path or malformed sha rejects the whole manifest rather than
                        // skipping that entry.
                        if (!Util.IsSafeRelativePath(e.Path) || !Util.IsSha(e.Sha)) throw new InvalidDataException("Entrada insegura no manifest: " + e.Path);
                        m.Files.Add(e);
                        break;
                }
            }
            // A manifest that parses but lists no files is treated as invalid.
            if (m.Files.Count == 0) throw new InvalidDataException("Manifest sem arquivos.");
            return m;
        }

        /// <summary>
        /// Emits the format Parse reads, with LF endings and no "sig" line; ManifestSignature.Sign
        /// appends that line. Optional headers are written only when set, so parsing the output
        /// yields equal fields.
        /// </summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            sb.Append("name\t").Append(Name).Append('\n');
            sb.Append("version\t").Append(Version).Append('\n');
            sb.Append("generated\t").Append(Generated).Append('\n');
            if (UpdaterSha.Length > 0)
                sb.Append("updater\t").Append(UpdaterSha).Append('\t').Append(UpdaterSize.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(UpdaterName).Append('\n');
            if (ShortcutTarget.Length > 0)
                sb.Append("shortcut\t").Append(ShortcutName).Append('\t').Append(ShortcutTarget).Append('\n');
            foreach (string mi in Mirrors) sb.Append("mirror\t").Append(mi).Append('\n');
            if (BlobBase.Length > 0) sb.Append("blobs\t").Append(BlobBase).Append('\n');
            if (FeedUrl.Length > 0) sb.Append("feed\t").Append(FeedUrl).Append('\n');
            foreach (string h in AllowedHosts) sb.Append("allow\t").Append(h).Append('\n');
            foreach (var rule in Cleanup) sb.Append("cleanup\t").Append(rule.Id).Append('\t').Append(rule.Pattern).Append('\n');
            foreach (var e in Files)
                sb.Append("F\t").Append(e.Sha).Append('\t').Append(e.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(e.Z.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(e.Keep ? "k" : "-").Append('\t').Append(e.Path).Append('\n');
            return sb.ToString();
        }
    }

    // ------------------------------------------------------------------
    // Chaves públicas RSA (XML) embutidas no launcher, usadas para verificar
    // a assinatura do manifesto.
    // ------------------------------------------------------------------
    public static class LauncherKeys
    {
        /// <summary>
        /// Verify accepts a manifest signed by any one of these keys.
        /// </summary>
        public static readonly string[] Public = new string[]
        {
            "<RSAKeyValue><Modulus>yrCti3XgIp92kk/c6f9Sdyzu05OSU6gkm6Oe4qrUBFSzXed5RfNNJKJvwSObF7c4CP3Eri8DHllBXlZsXBQZ7eJVsCGAqBiXlTqRi0aHwRkdvJPRRBxUSP7F74NlcAD+BCvsgeAdCyx+sSZjOmBpDdhPVj5iS+sYOdaZPkDDurrpNE+L0hLtr+fe7L/XEedbx9j3T1bmeLjqAAgWQsPfA9tj/IRwlADkOjPXFQwTAnSQa3enMObuvIiUZuiDwHwPfgnxfQ2DJKHvrT1Ko0IVNV0fGWoyYhWsvmd5/KzFDjTdtyop8XbtHkBun6OUC3FPHjlVJd53HVlsRrA1wUuWOEAHSPYCQsfmZiXFI6jnUYgiMLypiGqnxhwVELBDTzzor62LuDsg+1kYgkOx0CGC+tNccnl4LNejhrcCnKNM4aIcr+p97tk5fHqum6gQKkwPXd+UelLqFLIu6t0s3PMsCqVSWzTULOYtAesmw99Mz1H9cmcTVGZETAPUjAD5J45d</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            "<RSAKeyValue><Modulus>3OdowFDG3t8kT+tPzToGJnRnX9SbmowW08lcFPf1ZwYAW5dlyJLaw23XGcW1zB4RcrW3yv3u4X/4Szb74acUxqCQXPUYjQd3xd0rA8ErBdBlcMO+4VbnSRs2Z24JGuYC22ZRdrHHvWP1GYRd+swUyoxdH6ER3q6ILiflPDVYLb/y+UpiFEYHO63UjF5TDWkUTGQY6hyafOOIItUoMrJRDbfHFaljo2TXghFYZ9qJ2bblUZQPL9r5oCU0ewSZeNHjOB4PywY8jsYzE03F4g3QQnjGKcGaOlvovawL/Hlkzl54qmPcQwE87z0r+Qazv/IyJd0l1zzgU+uQ6/RnoItanyDy6+n6Lqr80s3JX8gSVIyKMGKavG3hzqaJYgUALF+6cmEYhKbBW8DX+pjc3MEQ8pffkFXSP0AWK0XaMb10kQe2okNJuJs3iymZuWIRs8axiySrTvnlA7GfwyHix10LynobCsDmoQiQAvzgYfXd4m361sGM4Hw/R1BnS14J+9oV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"
        };
    }

    // Verificação da assinatura do manifesto (chave privada off-line). Os dados
    // assinados são o texto completo até a linha da assinatura; a assinatura
    // segue em "sig\t<base64>".
    public static class ManifestSignature
    {
        public const string Prefix = "sig\t";

        /// <summary>
        /// The key is loaded from XML on each call into an ephemeral provider with persistence off,
        /// so nothing is kept in a key container between calls.
        /// </summary>
        private static RSACryptoServiceProvider NewRsa(string xml)
        {
            var p = new CspParameters(24/*PROV_RSA_AES*/);
            p.Flags = CspProviderFlags.CreateEphemeralKey; // nunca grava em MachineKeyContainer
            var rsa = new RSACryptoServiceProvider(p);
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(xml);
            return rsa;
        }

        /// <summary>
        /// ToXmlString(true) includes the private parameters, so the result holds both halves of
        /// the key pair; PublicXml strips it down.
        /// </summary>
        public static string GenerateKeyXml(int bits)
        {
            var p = new CspParameters(24);
            p.Flags = CspProviderFlags.CreateEphemeralKey;
            using (var rsa = new RSACryptoServiceProvider(bits, p))
            {
                rsa.PersistKeyInCsp = false;
                return rsa.ToXmlString(true);
            }
        }

        public static string PublicXml(string privateXml)
        {
            using (var rsa = NewRsa(privateXml)) return rsa.ToXmlString(false);
        }

        // separa "<corpo>\nsig\t<b64>\n" -> corpo original exato e assinatura.
        public static bool Split(string text, out string body, out byte[] signature)
        {
            // Both outputs are nulled first so every false return leaves them null.
            body = null;
            signature = null;
            if (text == null) return false;
            string t = text.Replace("\r", "");
            // LastIndexOf finds the final "\nsig\t", so a signature line must follow at least one
            // body line and only the last one counts.
            int i = t.LastIndexOf("\n" + Prefix, StringComparison.Ordinal);
            if (i < 0) return false;
            // Anything other than whitespace after the signature line fails the split, so text
            // cannot be appended after the signature.
            if (t.IndexOf('\n', i + 1) >= 0 && t.Substring(t.IndexOf('\n', i + 1)).Trim().Length > 0) return false;
            // The body keeps its trailing "\n"; e.g. "A\nsig\tXYZ\n" gives body "A\n", the exact
            // string Sign signed.
            body = t.Substring(0, i + 1);
            try { signature = Convert.FromBase64String(t.Substring(i + 1 + Prefix.Length).Trim()); }
            catch (FormatException) { return false; }
            return true;
        }

        public static bool Verify(string text, string[] publicKeysXml)
        {
            string body; byte[] sig;
            if (!Split(text, out body, out sig)) return false;
            // The bytes checked are UTF-8 without a BOM, the same encoding Sign uses. Any change
            // to CR handling or encoding here must match Sign.
            byte[] data = new UTF8Encoding(false).GetBytes(body);
            foreach (string pub in publicKeysXml)
            {
                try
                {
                    // Each key is tried in turn. A key that fails to load or verify throws a
                    // CryptographicException, which only moves on to the next key.
                    using (var rsa = NewRsa(pub))
                        if (rsa.VerifyData(data, "SHA256", sig)) return true;
                }
                catch (CryptographicException) { }
            }
            return false;
        }

        public static string Sign(string body, string privateKeyXml)
        {
            // Normalizing CRs and forcing a final newline makes the signed body identical to what
            // Split later extracts from the output.
            body = body.Replace("\r", "");
            if (!body.EndsWith("\n")) body += "\n";
            using (var rsa = NewRsa(privateKeyXml))
            {
                byte[] sig = rsa.SignData(new UTF8Encoding(false).GetBytes(body), "SHA256");
                return body + Prefix + Convert.ToBase64String(sig) + "\n";
            }
        }
    }

    // Cache persistido (arquivo -> tamanho+data -> sha).
    public sealed class HashCache
    {
        /// <summary>
        /// Keys are relative paths compared case-insensitively, so "Data/A.bin" and "data/a.bin"
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, Item> map = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();
        public readonly string FilePath;

        public HashCache(string filePath)
        {
            FilePath = filePath;
            try
            {
                if (File.Exists(filePath))
                {
                    // Each line is sha, size, ticks, path, the order Save writes. Lines without
                    // four fields or with a bad sha are skipped, and a later duplicate path
                    // overwrites an earlier one.
                    foreach (string ln in File.ReadAllLines(filePath, Encoding.UTF8))
                    {
                        string[] p = ln.Split('\t');
                        if (p.Length == 4 && Util.IsSha(p[0]))
                        {
                            map[p[3]] = new Item { Sha = p[0], Size = long.Parse(p[1], CultureInfo.InvariantCulture), Ticks = long.Parse(p[2], CultureInfo.InvariantCulture) };
                        }
                    }
                }
            }
            catch { map.Clear(); }
        }

        public string Get(string rel, long size, long ticks)
        {
            lock (gate)
            {
                Item it;
                // The cached digest is returned only when both size and timestamp match; any
                // difference returns null, the signal to rehash.
                if (map.TryGetValue(rel, out it) && it.Size == size && it.Ticks == ticks) return it.Sha;
                return null;
            }
        }

        public void Set(string rel, long size, long ticks, string sha)
        {
            // Overwrites any earlier entry for the same path.
            lock (gate) { map[rel] = new Item { Size = size, Ticks = ticks, Sha = sha }; }
        }

        public void Remove(string rel)
        {
            lock (gate) { map.Remove(rel); }
        }

        public void Save()
        {
            lock (gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(FilePath);
                    if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    var sb = new StringBuilder();
                    foreach (var kv in map)
                        sb.Append(kv.Value.Sha).Append('\t').Append(kv.Value.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                            .Append(kv.Value.Ticks.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(kv.Key).Append('\n');
                    // Writing to a ".tmp" file and then moving it over the old file means a failed
                    // write leaves the previous cache file in place.
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(FilePath)) File.Delete(FilePath);
                    File.Move(tmp, FilePath);
                }
                catch { /* cache é best-effort */ }
            }
        }

        private sealed class Item { public long Size; public long Ticks; public string Sha; }
    }

    public static class Util
    {
        public const int BufferSize = 1024 * 1024;

        public static SHA256 NewSha()
        {
            // Falls back to SHA256.Create when the CSP-backed implementation cannot be
            // constructed.
            try { return new SHA256CryptoServiceProvider(); } catch { return SHA256.Create(); }
        }

        public static string Hex(byte[] b)
        {
            var c = new char[b.Length * 2];
            const string hx = "0123456789abcdef";
            // Each byte becomes two lowercase nibble digits, e.g. 0xAB gives "ab", matching the
            // form IsSha requires.
            for (int i = 0; i < b.Length; i++) { c[i * 2] = hx[b[i] >> 4]; c[i * 2 + 1] = hx[b[i] & 15]; }
            return new string(c);
        }

        // progresso recebe os bytes processados em cada bloco; cancelled permite abortar.
        public static string HashFile(string path, Action<long> progress, Func<bool> cancelled)
        {
            var buf = new byte[BufferSize];
            using (var sha = NewSha())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked after each read and before the block is hashed. An
                    // empty file never enters the loop and yields the digest of empty input.
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (progress != null) progress(n);
                }
                // A zero-length final block just finishes the hash so sha.Hash becomes readable.
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        public static bool IsSha(string s)
        {
            if (s == null || s.Length != 64) return false;
            // Uppercase hex is rejected, so manifest and cache digests must be written in
            // lowercase.
            foreach (char ch in s) if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
            return true;
        }

        // Caminho relativo só com segmentos "limpos" — nunca .. / \ : * ? " < > |
        // nem caminho absoluto.
        public static bool IsSafeRelativePath(string p)
        {
            if (String.IsNullOrEmpty(p) || p.Length > 400) return false;
            // Colon and backslash are rejected, which rules out drive letters and alternate
            // separators.
            if (p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0 || p[0] == '/') return false;
            foreach (string seg in p.Split('/'))
            {
                // Empty segments catch "a//b" and trailing slashes. Dot segments could lead out of
                // the install root.
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
                if (seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            }
            return true;
        }

        public static bool IsHttpsUrl(string s)
        {
            Uri u;
            // The URL must be absolute, at most 300 characters, use the https scheme and have a
            // non-empty host.
            return !String.IsNullOrEmpty(s) && s.Length <= 300 && Uri.TryCreate(s, UriKind.Absolute, out u)
                   && u.Scheme == Uri.UriSchemeHttps && u.Host.Length > 0;
        }

        public static bool IsHostName(string s)
        {
            // Needs at least two labels of letters, digits or hyphens, so "localhost" and
            // trailing-dot names fail.
            return !String.IsNullOrEmpty(s) && s.Length <= 100 && Regex.IsMatch(s, @"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$");
        }

        public static bool HostAllowed(string host, IEnumerable<string> allowed)
        {
            host = (host ?? "").ToLowerInvariant();
            // Matches the host itself or any subdomain. The leading "." keeps "notexample.com"
            // from matching "example.com", while "cdn.example.com" does match.
            foreach (string a in allowed) if (host == a || host.EndsWith("." + a, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool IsCleanupRule(string id, string pattern)
        {
            if (!Regex.IsMatch(id ?? "", @"^[A-Za-z0-9_.-]{1,60}$")) return false;
            if (String.IsNullOrEmpty(pattern) || pattern.Length > 200 || pattern.IndexOf('\\') >= 0 || pattern.IndexOf(':') >= 0 || pattern[0] == '/') return false;
            foreach (string seg in pattern.TrimEnd('/').Split('/'))
            {
                if (seg.Length == 0 || seg == "." || seg == "..") return false;
                // A segment made only of stars must be exactly "*" or "**", so "***" is rejected.
                if (seg.Trim('*').Length == 0 && seg != "*" && seg != "**") return false;
            }
            return pattern.Trim('*', '/').Length > 0;
        }

        public static string ToLocal(string root, string rel)
        {
            // Turns the manifest's forward slashes into the platform separator before joining with
            // root.
            return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public static string FormatBytes(double b)
        {
            // pt-BR formatting gives a comma decimal, e.g. 1572864 bytes gives "1,5 MB". KB values
            // are rounded to whole numbers.
            var ci = CultureInfo.GetCultureInfo("pt-BR");
            if (b >= 1024.0 * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00", ci) + " GB";
            if (b >= 1024.0 * 1024) return (b / (1024.0 * 1024)).ToString("0.0", ci) + " MB";
            if (b >= 1024.0) return (b / 1024.0).ToString("0", ci) + " KB";
            return ((long)b).ToString(ci) + " B";
        }

        public static string FormatTime(double seconds)
        {
            if (Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds < 0) return "--";
            // Capped at 356400 s (99 h). E.g. 3725 s gives "1h02min" and 125 s gives "2min05s".
            var t = TimeSpan.FromSeconds(Math.Min(seconds, 356400));
            if (t.TotalHours >= 1) return String.Format("{0}h{1:00}min", (int)t.TotalHours, t.Minutes);
            if (t.TotalMinutes >= 1) return String.Format("{0}min{1:00}s", (int)t.TotalMinutes, t.Seconds);
            return String.Format("{0}s", t.Seconds);
        }

        // Glob -> regex. "*" não cruza "/", "**" cruza; sem "/" no padrão casa o
        // nome em qualquer pasta. Diretório (termina em "/") casa tudo dentro.
        public static Regex GlobToRegex(string pattern)
        {
            pattern = pattern.Trim().Replace('\\', '/');
            bool isDir = pattern.EndsWith("/");
            // A directory pattern gets "**" appended, e.g. "AC/Soundplugin/Linkages/" becomes
            // "^AC/Soundplugin/Linkages/.*$".
            if (isDir) pattern += "**";
            bool anyDepth = pattern.IndexOf('/') < 0;
            var sb = new StringBuilder("^");
            if (anyDepth) sb.Append("(?:.*/)?");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                if (ch == '*')
                {
                    // A "**" pair is consumed together as ".*" and can cross "/"; a single "*"
                    // stays within one segment.
                    if (i + 1 < pattern.Length && pattern[i + 1] == '*') { sb.Append(".*"); i++; }
                    else sb.Append("[^/]*");
                }
                else if (ch == '?') sb.Append("[^/]");
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            sb.Append("$");
            // Matching ignores case, consistent with the case-insensitive paths in HashCache.
            return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
