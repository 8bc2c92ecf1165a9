using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace RallaLio.Tests
{
    public class CoreTests
    {
        const string Sha = "3f0c9a3b8e4d2f1a6b5c7d8e9f0a1b2c3d4e5f60718293a4b5c6d7e8f9a0b1c2";

        [Fact]
        public void SignedManifestVerifiesAndParsesBack()
        {
            string key = ManifestSignature.GenerateKeyXml(1024);
            string[] pub = { ManifestSignature.PublicXml(key) };
            Manifest m = new Manifest { Version = "1.2", UpdaterName = "u.exe", UpdaterSha = Sha, UpdaterSize = 10,
                ShortcutName = "Jogo", ShortcutTarget = "system/l2.exe", BlobBase = "https://cdn.example/", FeedUrl = "https://rallalio.example/feed" };
            m.Mirrors.Add("https://a.example/");
            m.AllowedHosts.Add("cdn.example");
            m.Cleanup.Add(new CleanupRule { Id = "Velhos", Pattern = "*.tmp" });
            m.Files.Add(new ManifestEntry { Path = "system/fe.ini", Sha = Sha, Size = 5, Z = 3, Keep = true });
            string text = ManifestSignature.Sign(m.ToText(), key);

            Assert.True(ManifestSignature.Verify(text, pub));
            Assert.True(ManifestSignature.Verify(text.Replace("\n", "\r\n"), pub));
            Assert.False(ManifestSignature.Verify(text.Replace("version\t1.2", "version\t1.3"), pub));
            Assert.False(ManifestSignature.Verify(text + "F\t" + Sha + "\t1\t1\t-\textra.txt\n", pub));
            Assert.False(ManifestSignature.Verify(text, LauncherKeys.Public));
            Assert.Equal(m.ToText(), Manifest.Parse(text).ToText());
        }

        [Fact]
        public void ManifestParseRejectsUnsafeOrEmptyInput()
        {
            string head = Manifest.Header + "\n";
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse("OUTRO 1\nF\t" + Sha + "\t1\t1\t-\ta.txt"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse(head + "name\tx\n"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse(head + "F\t" + Sha + "\t1\t1\t-\t../a.txt"); });
            Assert.Throws<InvalidDataException>(delegate { Manifest.Parse(head + "F\t" + Sha.ToUpperInvariant() + "\t1\t1\t-\ta.txt"); });
            Manifest m = Manifest.Parse(head + "mirror\thttp://a.example/\nallow\tlocalhost\ncleanup\tX\t***/\nF\t" + Sha + "\t1\t1\tk\ta.txt");
            Assert.Empty(m.Mirrors);
            Assert.Empty(m.AllowedHosts);
            Assert.Empty(m.Cleanup);
            Assert.True(m.Files[0].Keep);
            Assert.Equal("blobs/3f/" + Sha + ".gz", Manifest.BlobPath(Sha));
        }

        [Fact]
        public void HashCacheHitsOnlyOnTheSameSizeAndTime()
        {
            string path = Path.Combine(Temp.Dir(), "sub", "hashes.txt");
            HashCache c = new HashCache(path);
            c.Set("Data/a.dat", 10, 99, Sha);
            c.Save();
            HashCache back = new HashCache(path);
            Assert.Equal(Sha, back.Get("data/A.dat", 10, 99));
            Assert.Null(back.Get("Data/a.dat", 11, 99));
            Assert.Null(back.Get("Data/a.dat", 10, 100));
        }

        [Fact]
        public void UtilRules()
        {
            Assert.True(Util.IsSafeRelativePath("system/l2.ini"));
            foreach (string bad in new[] { "/a", "a/../b", "a//b", "a\\b", "c:a" })
                Assert.False(Util.IsSafeRelativePath(bad));
            Assert.True(Util.HostAllowed("img.Cdn.example", new[] { "cdn.example" }));
            Assert.False(Util.HostAllowed("evilcdn.example", new[] { "cdn.example" }));

            Assert.Matches(Util.GlobToRegex("*.tmp"), "a/b/c.TMP");
            Assert.DoesNotMatch(Util.GlobToRegex("maps/*.dat"), "maps/a/b.dat");
            Assert.Matches(Util.GlobToRegex("maps/**.dat"), "maps/a/b.dat");
            Assert.Matches(Util.GlobToRegex("AC/Linkages/"), "AC/Linkages/x/y.bin");
            Assert.DoesNotMatch(Util.GlobToRegex("AC/Linkages/"), "z/AC/Linkages/y.bin");
            Assert.False(Util.IsCleanupRule("id", "**"));

            Assert.Equal("1,5 MB", Util.FormatBytes(1572864));
            Assert.Equal("512 B", Util.FormatBytes(512));
            Assert.Equal("1min15s", Util.FormatTime(75.4));
            Assert.Equal("1h01min", Util.FormatTime(3700));
            Assert.Equal("--", Util.FormatTime(double.NaN));
        }

        [Fact]
        public void FeedKeepsDefaultsForRejectedLines()
        {
            Assert.Throws<InvalidDataException>(delegate { LauncherFeed.Parse("RALLALIO-LAUNCHER 2\n"); });
            LauncherFeed f = LauncherFeed.Parse("RALLALIO-LAUNCHER 1\n"
                + "tagline\t" + new string('x', 50) + "\n"
                + "state\tready\tSelo\tLinha\tDois\tUm\\nDois\n"
                + "state\toutro\tA\tB\tC\tD\n"
                + "color\tgold\t#102030\ncolor\tback\tazul\n"
                + "background\thttp://a.example/bg.png\n"
                + "link\tx\tA\thttps://a.example/\nlink\tx\tB\thttps://a.example/\nlink\tx\tC\thttps://a.example/\n"
                + "link\tx\tD\thttps://a.example/\nlink\tx\tE\thttps://a.example/\nlink\tx\tRuim\thttp://a.example/\n"
                + "status\t1\tsim\n");
            Assert.Equal(40, f.Tagline.Length);
            Assert.Equal("Um\nDois", f.States["ready"].Sub);
            Assert.Equal(3, f.States.Count);
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30), f.Colors["gold"]);
            Assert.False(f.Colors.ContainsKey("back"));
            Assert.Equal("", f.BackgroundUrl);
            Assert.Equal(4, f.Links.Count);
            Assert.Equal("A", f.Links[0].Label);
            Assert.True(f.HasStatus && f.LoginOnline && !f.GameOnline);
            Assert.Equal(2, LauncherFeed.Parse("RALLALIO-LAUNCHER 1\nlink\tx\tRuim\thttp://a.example/\n").Links.Count);

            Palette p = Palette.From(f);
            Assert.Equal(Color.FromArgb(0x10, 0x20, 0x30), p.Gold);
            Assert.Equal(Color.FromArgb(46, 43, 39), p.SurfaceHover);
        }

        [Fact]
        public void TrustedConfigRules()
        {
            TrustedConfig t = new TrustedConfig();
            t.Mirrors.Add("https://a.example/");
            t.Mirrors.Add("https://rallalio.example/");
            Assert.Equal(new[] { "https://b.example/x/" }, t.BaseUrls(new[] { "--url=https://b.example/x" }));
            Assert.Equal(new[] { "https://a.example/", "https://rallalio.example/" }, t.BaseUrls(new[] { "--url=http://b.example/" }));
            Assert.True(t.Allows("https://img.rallalio.example/a.png"));
            Assert.False(t.Allows("http://rallalio.example/a.png"));
            Assert.False(t.Allows("https://outro.example/a.png"));

            Temp.NewCache();
            LocalCache.WriteText("confiavel.txt", "mirror\thttp://a.example/\nallow\tlocalhost\nlixo\n");
            TrustedConfig back = TrustedConfig.Load();
            Assert.Empty(back.Mirrors);
            Assert.Equal(Program.DefaultAllowedHosts, back.AllowedHosts);
        }
    }
}
