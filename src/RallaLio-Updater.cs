/*
 * Prepares everything the launcher window needs before it opens. Bootstrap.Run first loads the
 * cached trust data and the cached feed. It then fetches a fresh presentation feed on a background
 * thread while it fetches the signed manifest from each base URL in turn. After that it may
 * replace and restart the launcher, waits out a fixed budget for the feed, and downloads the
 * feed's images. TrustedConfig holds the mirrors, the feed address and the allowed hosts; it is
 * rebuilt from each verified manifest and saved to a tab-separated cache. LauncherFeed parses the
 * unsigned text feed into clipped, checked display fields laid over built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RallaLio
{
    // Confiança do launcher: espelhos, endereço do feed e hosts permitidos. O cache
    // local guarda o que veio do último manifesto verificado com a assinatura.
    internal sealed class TrustedConfig
    {
        /// <summary>
        /// These are tried before the built-in base URLs, in this order. The list is filled from
        /// the cache or from a verified manifest.
        /// </summary>
        public List<string> Mirrors = new List<string>();
        public string FeedUrl = "https://rallalio.example/?launcher=feed";
        /// <summary>
        /// Starts as a copy of the built-in hosts, so replacing or editing this list never touches
        /// Program.DefaultAllowedHosts.
        /// </summary>
        public List<string> AllowedHosts = new List<string>(Program.DefaultAllowedHosts);

        const string CacheName = "confiavel.txt";

        /// <summary>
        /// Reads one entry per line as keyword, tab, value; lines with fewer than two fields or a
        /// value failing its check are skipped. Mirrors accumulate, and the last valid feed line
        /// wins. Allow lines are lowercased and replace the default hosts only if at least one is
        /// valid, so a cache with no usable allow line keeps the defaults. A missing cache gives
        /// all defaults.
        /// </summary>
        public static TrustedConfig Load()
        {
            TrustedConfig t = new TrustedConfig();
            string text = LocalCache.ReadText(CacheName);
            if (text == null) return t;
            List<string> hosts = new List<string>();
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string[] p = raw.Split('\t');
                if (p.Length < 2) continue;
                if (p[0] == "mirror" && Util.IsHttpsUrl(p[1])) t.Mirrors.Add(p[1]);
                else if (p[0] == "feed" && Util.IsHttpsUrl(p[1])) t.FeedUrl = p[1];
                else if (p[0] == "allow" && Util.IsHostName(p[1])) hosts.Add(p[1].ToLowerInvariant());
            }
            if (hosts.Count > 0) t.AllowedHosts = hosts;
            return t;
        }

        /// <summary>
        /// Rebuilds trust from the manifest alone. An empty FeedUrl keeps the built-in feed
        /// address, and an empty host list keeps the built-in hosts. Mirrors are taken exactly as
        /// the manifest gives them.
        /// </summary>
        public static TrustedConfig From(Manifest m)
        {
            TrustedConfig t = new TrustedConfig();
            t.Mirrors.AddRange(m.Mirrors);
            if (m.FeedUrl.Length > 0) t.FeedUrl = m.FeedUrl;
            if (m.AllowedHosts.Count > 0) t.AllowedHosts = new List<string>(m.AllowedHosts);
            return t;
        }

        /// <summary>
        /// Writes the keyword-tab-value lines that Load reads back. The feed line is written every
        /// time, even when it holds the default address.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string u in Mirrors) sb.Append("mirror\t").Append(u).Append('\n');
            sb.Append("feed\t").Append(FeedUrl).Append('\n');
            foreach (string h in AllowedHosts) sb.Append("allow\t").Append(h).Append('\n');
            LocalCache.WriteText(CacheName, sb.ToString());
        }

        public List<string> BaseUrls(string[] args)
        {
            string over = Program.OverrideUrl(args);
            if (over != null) return new List<string> { over.EndsWith("/") ? over : over + "/" };
            List<string> urls = new List<string>();
            foreach (String u in Mirrors) if (!urls.Contains(u)) urls.Add(u);
            foreach (String u in Program.DefaultBaseUrls) if (!urls.Contains(u)) urls.Add(u);
            return urls;
        }

        /// <summary>
        /// A URL passes only if it clears the URL check, parses as absolute, and has a host on the
        /// allowed list. LoadImage fetches nothing that fails here.
        /// </summary>
        public bool Allows(string url)
        {
            Uri u;
            return Util.IsHttpsUrl(url) && Uri.TryCreate(url, UriKind.Absolute, out u)
                && Util.HostAllowed(u.Host, AllowedHosts);
        }
    }

    // Textos do herói, um conjunto por situação
    internal sealed class HeroText
    {
        public string Badge = "";
        public string Line1 = "";
        public string Line2 = "";
        public string Sub = "";
    }

    // Botão da barra de links
    internal sealed class FeedLink
    {
        public string Icon;
        public string Label;
        public string Url;
    }

    // Apresentação pública (RALLALIO-LAUNCHER 1). É apresentação, não conteúdo:
    // quem decide o que baixar é o manifesto assinado. Por isso cada campo tem um
    // teto e uma cor inválida é ignorada.
    internal sealed class LauncherFeed
    {
        /// <summary>
        /// Must equal the feed's first line after trimming, or Parse throws.
        /// </summary>
        public const string Header = "RALLALIO-LAUNCHER 1";

        public string Tagline = "Classic Interlude";
        /// <summary>
        /// Defaults fills the keys install, ready and update. Parse only replaces those keys and
        /// never adds new ones.
        /// </summary>
        public Dictionary<string, HeroText> States = new Dictionary<string, HeroText>();
        /// <summary>
        /// Holds any colour name the feed sends; Palette.From reads only the names it knows.
        /// </summary>
        public Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public string BackgroundUrl = "";
        /// <summary>
        /// False means the feed sent no accepted line of that kind.
        /// </summary>
        public bool HasCard, HasStatus;
        public string CardLabel = "", CardTitle = "", CardUrl = "", CardImageUrl = "";
        public List<FeedLink> Links = new List<FeedLink>();
        public bool LoginOnline, GameOnline;

        static HeroText H(string badge, string l1, string l2, string sub)
        {
            return new HeroText { Badge = badge, Line1 = l1, Line2 = l2, Sub = sub };
        }

        static FeedLink L(string icon, string label, string url)
        {
            return new FeedLink { Icon = icon, Label = label, Url = url };
        }

        /// <summary>
        /// Built-in text and links. They are used when no feed parses, and every parsed feed starts
        /// from them.
        /// </summary>
        public static LauncherFeed Defaults()
        {
            LauncherFeed f = new LauncherFeed();
            f.States["install"] = H("Primeira instalação", "Sua jornada", "começa aqui.",
                "Escolha onde instalar. O launcher cuida do restante.");
            f.States["ready"] = H("Beta aberto", "Aden espera", "por você.",
                "O beta já está no ar.\nEntre, explore e ajude a preparar o servidor.");
            f.States["update"] = H("Nova versão", "Aden mudou", "desde a sua última visita.",
                "Atualize para entrar com tudo em dia.");
            f.Links.Add(L("site", "Site oficial", "https://rallalio.example/"));
            f.Links.Add(L("discord", "Discord", "https://discord.com/invite/EXAMPLE"));
            return f;
        }

        /// <summary>
        /// Each line after the header is split on tabs before unescaping, so a tab always separates
        /// fields. Unknown keywords, short lines and failed checks are ignored line by line,
        /// leaving the default or an earlier line's value in place. Only a bad header throws.
        /// </summary>
        public static LauncherFeed Parse(string text)
        {
            string[] lines = text.Replace("\r", "").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header)
                throw new InvalidDataException("feed do launcher invalido");
            LauncherFeed f = Defaults();
            // The first accepted link line drops the default links; later link lines append.
            bool linkOverride = false;

            for (int i = 1; i < lines.Length; i++)
            {
                string[] p = lines[i].Split('\t');
                for (int j = 0; j < p.Length; j++) p[j] = Unescape(p[j]);
                switch (p[0])
                {
                    case "tagline":
                        if (p.Length > 1) f.Tagline = Clip(p[1], 40);
                        break;
                    case "state":
                        // Needs six fields and a non-blank first line. The badge and both lines
                        // are clipped at 40 characters, the sub text at 200.
                        if (p.Length >= 6 && f.States.ContainsKey(p[1]) && p[3].Trim().Length > 0)
                            f.States[p[1]] = H(Clip(p[2], 40), Clip(p[3], 40),
                                Clip(p[4], 40), Clip(p[5], 200));
                        break;
                    case "color":
                        Color c;
                        if (p.Length >= 3 && TryColor(p[2], out c)) f.Colors[p[1]] = c;
                        break;
                    case "background":
                        // An invalid background URL leaves the previous value in place.
                        if (p.Length > 1 && Util.IsHttpsUrl(p[1])) f.BackgroundUrl = p[1];
                        break;
                    case "card":
                        // A card needs a non-blank title. Card URLs that fail the check become
                        // empty strings rather than dropping the card.
                        if (p.Length >= 5 && p[2].Trim().Length > 0)
                        {
                            f.HasCard = true;
                            f.CardLabel = Clip(p[1], 40);
                            f.CardTitle = Clip(p[2], 80);
                            f.CardUrl = Util.IsHttpsUrl(p[3]) ? p[3] : "";
                            f.CardImageUrl = Util.IsHttpsUrl(p[4]) ? p[4] : "";
                        }
                        break;
                    case "link":
                        if (p.Length >= 4 && p[2].Trim().Length > 0 && Util.IsHttpsUrl(p[3]))
                        {
                            if (!linkOverride) { f.Links.Clear(); linkOverride = true; }
                            // Caps the bar at four links; further valid link lines are read and
                            // discarded.
                            if (f.Links.Count < 4)
                                f.Links.Add(L(p[1], Clip(p[2], 24), p[3]));
                        }
                        break;
                    case "status":
                        if (p.Length >= 3)
                        {
                            f.HasStatus = true;
                            // Only the exact value 1 counts as online; 0, blank or any other text
                            // means offline.
                            f.LoginOnline = p[1] == "1";
                            f.GameOnline = p[2] == "1";
                        }
                        break;
                }
            }

            return f;
        }

        /// <summary>
        /// Trims first, then cuts to max characters, so a 50-character tagline keeps its first 40.
        /// </summary>
        static string Clip(string s, int max)
        {
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Accepts only #RRGGBB in hex, e.g. #102030 gives R 16, G 32, B 48 with full alpha.
        /// Shorthand like #FFF and colour names fail, and Parse then keeps any earlier colour for
        /// that key.
        /// </summary>
        static bool TryColor(string s, out Color c)
        {
            c = Color.Empty;
            if (s == null || s.Length != 7 || s[0] != '#') return false;
            int v;
            if (!int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
                return false;
            c = Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
            return true;
        }

        /// <summary>
        /// A backslash makes the next character literal, except n, which becomes a newline. For
        /// example, \t gives the letter t and a doubled backslash gives one backslash. A backslash
        /// at the very end is kept as is.
        /// </summary>
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    // Estado que acompanha a janela do início ao fim. O trabalho pesado — manifesto,
    // componentes e cliente — continua na thread de segundo plano: aqui só entra o
    // que a janela precisa mostrar antes de abrir, e cada etapa tem um teto.
    internal sealed class Bootstrap
    {
        /// <summary>
        /// Total wait for the fresh feed, measured from the start of Run, so time spent on the
        /// manifest and on self-update counts against it.
        /// </summary>
        const int FeedBudgetMs = 5000;

        public readonly string[] Args;
        public TrustedConfig Trusted;
        public Manifest Manifest;
        public string ManifestText, BaseUrl;
        /// <summary>
        /// Cleared at each FetchManifest. It then holds the last signature error, or a generic
        /// network message when only other failures occurred.
        /// </summary>
        public string ManifestError;
        /// <summary>
        /// True once any base returned a manifest that failed verification.
        /// </summary>
        public bool ManifestUntrusted;
        public LauncherFeed Feed;
        public Image Background, CardImage;
        public bool FeedFresh;
        /// <summary>
        /// Set when a replaced launcher has been started. Run then returns early, leaving the feed
        /// and images unloaded.
        /// </summary>
        public bool Restarting;

        public Bootstrap(string[] args) { Args = args; }

        /// <summary>
        /// The order matters. Cached trust and feed come first, so the window has content even
        /// offline. The feed thread starts before the manifest fetch, so the two downloads overlap.
        /// Self-update runs before any image work, so a restart wastes no downloads. status
        /// receives progress text on the calling thread.
        /// </summary>
        public void Run(Action<string> status)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Trusted = TrustedConfig.Load();
            Feed = LoadCachedFeed();

            LauncherFeed fresh = null;
            // Copied out before the thread starts, so the manifest fetch replacing Trusted does
            // not change which address the thread downloads.
            string feedUrl = Trusted.FeedUrl;
            Thread ft = new Thread(delegate()
            {
                try
                {
                    // The download gets up to 4 s and 256 KiB. The text is cached only after it
                    // parses, so a broken feed never overwrites the cached one.
                    string text = new UTF8Encoding(false).GetString(Http.GetBytes(feedUrl, 4000, 262144));
                    fresh = LauncherFeed.Parse(text); // palavra de ninguém: sem assinatura
                    LocalCache.WriteText("feed.txt", text);
                }
                catch { } // with no connection the window still opens
            });
            ft.IsBackground = true;
            ft.Start();

            status("Conectando ao servidor...");
            FetchManifest(8000);
            // --updated marks the restarted copy, which skips the self-update check, so a hash
            // mismatch cannot restart it over and over.
            if (Manifest != null && Array.IndexOf(Args, "--updated") < 0)
            {
                UpdateEngine eng = new UpdateEngine(BaseUrl, Path.GetTempPath());
                eng.Manifest = Manifest;
                // An empty updater hash in the manifest turns self-update off.
                if (eng.Manifest.UpdaterSha.Length > 0 && NeedsSelfUpdate(eng.Manifest))
                {
                    status("Atualizando o launcher...");
                    if (eng.TrySelfUpdate(Application.ExecutablePath))
                    {
                        Restarting = true;
                        List<string> a = new List<string>(Args);
                        a.Add("--updated");
                        // If the new process cannot start, Restarting goes back to false and this
                        // instance carries on as if no update had happened.
                        try { Process.Start(Application.ExecutablePath, QuoteArgs(a)); }
                        catch { Restarting = false; }
                        if (Restarting) return;
                    }
                }
            }

            // For example, a manifest step that took 3200 ms leaves 1800 ms. One that took 6000 ms
            // leaves 0, and Join(0) only checks without waiting.
            int left = (int)Math.Max(0, FeedBudgetMs - sw.ElapsedMilliseconds);
            if (!ft.Join(left)) status("Carregando...");
            // A feed that arrives after this check is not shown in this run, but its thread can
            // still write feed.txt for the next start.
            if (fresh != null)
            {
                Feed = fresh;
                FeedFresh = true;
            }
            // A imagem tem teto fixo — a janela abre depois que ela chega ou expira.
            long deadline = sw.ElapsedMilliseconds + 3000;
            Background = LoadImage(Feed.BackgroundUrl, sw, deadline);
            CardImage = Feed.HasCard ? LoadImage(Feed.CardImageUrl, sw, deadline) : null;

            // imagens de feeds antigos não sobram no disco
            List<string> keep = new List<string>();
            // When there is no card, it contributes an empty string, which is skipped, so no card
            // image is kept.
            foreach (string u in new[] { Feed.BackgroundUrl, Feed.HasCard ? Feed.CardImageUrl : "" })
                if (u.Length > 0) keep.Add(LocalCache.ImagePath(u));
            LocalCache.KeepOnlyImages(keep);
        }

        /// <summary>
        /// Compares the hash of the running executable with the manifest's updater hash. If hashing
        /// fails, the answer is no update.
        /// </summary>
        static bool NeedsSelfUpdate(Manifest m)
        {
            try { return Util.HashFile(Application.ExecutablePath, null, null) != m.UpdaterSha; }
            catch { return false; }
        }

        // Manifesto verificado. Cada espelho pode estar degradado. Um manifesto que
        // chega mas não bate com a assinatura é tratado à parte e define o erro.
        public void FetchManifest(int timeoutMs)
        {
            ManifestError = null;
            ManifestUntrusted = false;
            List<string> bases = Trusted.BaseUrls(Args);
            for (int i = 0; i < bases.Count; i++)
            {
                try
                {
                    UpdateEngine eng = new UpdateEngine(bases[i], Path.GetTempPath());
                    eng.TrustedKeys = LauncherKeys.Public;
                    eng.RequestTimeoutMs = timeoutMs;
                    // Bases are tried in order and the first verified manifest wins; the last base
                    // is called with 2 instead of 1.
                    Manifest = eng.FetchManifest(i == bases.Count - 1 ? 2 : 1);
                    ManifestText = eng.ManifestText;
                    BaseUrl = eng.BaseUrl;
                    // A verified manifest replaces the trust data completely and is saved, so the
                    // next Load starts from it.
                    Trusted = TrustedConfig.From(Manifest);
                    Trusted.Save();
                    return;
                }
                catch (InvalidDataException ex)
                {
                    ManifestError = ex.Message;
                    ManifestUntrusted = true;
                }
                catch (Exception)
                {
                    // A network error never overwrites an error message already recorded.
                    if (ManifestError == null) ManifestError = "Verifique sua internet e tente de novo.";
                }
            }
            // Reached only when every base has failed.
            Manifest = null;
        }

        public static LauncherFeed CachedFeed() { return LoadCachedFeed(); }

        /// <summary>
        /// A cached feed that no longer parses falls back to the defaults rather than failing Run.
        /// </summary>
        static LauncherFeed LoadCachedFeed()
        {
            string text = LocalCache.ReadText("feed.txt");
            if (text != null)
                try { return LauncherFeed.Parse(text); }
                catch { }
            return LauncherFeed.Defaults();
        }

        /// <summary>
        /// Downloads an allowed image once into the cache and decodes it from there on later runs.
        /// The remaining time has a floor of 1500 ms, so with 200 ms left the download still gets
        /// 1500 ms.
        /// </summary>
        Image LoadImage(string url, Stopwatch sw, long deadline)
        {
            if (string.IsNullOrEmpty(url) || !Trusted.Allows(url)) return null;
            string path = LocalCache.ImagePath(url);
            if (path == null) return null;
            try
            {
                if (!File.Exists(path))
                {
                    int left = (int)Math.Max(1500, deadline - sw.ElapsedMilliseconds);
                    byte[] data = Http.GetBytes(url, left, 6 * 1024 * 1024);
                    // Writing to .tmp and then moving means a failed write never sits at the final
                    // path that the File.Exists check above relies on.
                    File.WriteAllBytes(path + ".tmp", data);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(path + ".tmp", path);
                }
                // The bytes are read into memory and copied into a new Bitmap, so neither the file
                // nor the stream stays open after the method returns.
                using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
                using (Image loaded = Image.FromStream(ms))
                {
                    // Sizes outside 16 to 4096 pixels on either side give no image, but the file
                    // stays cached.
                    if (loaded.Width > 4096 || loaded.Height > 4096 || loaded.Width < 16 || loaded.Height < 16)
                        return null;
                    return new Bitmap(loaded);
                }
            }
            catch
            {
                // Any failure deletes the cached file, so a corrupt or partial download is fetched
                // again next time.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Wraps each argument that contains a space in double quotes and joins all of them with
        /// spaces, e.g. --dir and My Games become --dir "My Games".
        /// </summary>
        public static string QuoteArgs(List<string> a)
        {
            List<string> q = new List<string>();
            foreach (string s in a) q.Add(s.IndexOf(' ') >= 0 ? "\"" + s + "\"" : s);
            return string.Join(" ", q.ToArray());
        }
    }
}
