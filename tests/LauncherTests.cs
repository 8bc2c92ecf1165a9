/*
 * Tests that run the launcher end to end against a local HTTPS server. They cover the bootstrap
 * that fetches a signed manifest, the feed and a background image, the self-update of the launcher
 * executable, and the install, check, update and cleanup of client files. Content is served by
 * TlsServer, and each test gets fresh temporary folders and a fresh cache from Temp. The static
 * Key signs the manifests, and its public half is trusted only inside Trusting. Test
 * parallelization is turned off for the assembly, since these tests change process-wide state: the
 * trusted key slot, the environment and the certificate callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace RallaLio.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// A single 2048-bit key, generated once when the class loads and shared by all tests that
        /// need a trusted signature.
        /// </summary>
        static readonly string Key = ManifestSignature.GenerateKeyXml(2048);

        /// <summary>
        /// The encoding is built without a byte-order mark, so the bytes that are signed, hashed
        /// and sized are exactly the characters of the string.
        /// </summary>
        static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }

        /// <summary>
        /// Produces the hex digest in the same form as the manifest's Sha fields, which the tests
        /// compare it against.
        /// </summary>
        static string Sha(byte[] data) { return Util.Hex(Util.NewSha().ComputeHash(data)); }

        /// <summary>
        /// Builds the gzip blobs the way the server holds them for download.
        /// </summary>
        static byte[] Gz(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            using (GZipStream z = new GZipStream(ms, CompressionMode.Compress)) z.Write(data, 0, data.Length);
            // ToArray is read only after the using block has closed the GZipStream, which writes
            // the gzip trailer; MemoryStream.ToArray still works on a closed stream.
            return ms.ToArray();
        }

        static Manifest Sample(string baseUrl)
        {
            return Manifest.Parse("RALLALIO-MANIFEST 1\nversion\t9.9\nmirror\t" + baseUrl + "\nfeed\t" + baseUrl
                + "feed.txt\nallow\t127.0.0.1\nF\t" + Sha(new byte[0]) + "\t0\t20\t-\tsystem/vazio.txt\n");
        }

        // Confia na chave do teste só enquanto a ação roda.
        static void Trusting(Action a)
        {
            string old = LauncherKeys.Public[0];
            LauncherKeys.Public[0] = ManifestSignature.PublicXml(Key);
            // The finally block restores the old key even if the action throws, so a failing test
            // does not leave later tests trusting the test key.
            try { a(); } finally { LauncherKeys.Public[0] = old; }
        }

        [Fact]
        public void RunTakesTheVerifiedManifestFeedAndImages()
        {
            Temp.NewCache();
            using (TlsServer srv = new TlsServer())
            {
                Manifest m = Sample(srv.Base);
                string feed = "RALLALIO-LAUNCHER 1\ntagline\tTeste\nbackground\t" + srv.Base + "bg.png\n";
                srv.Files["manifest.txt"] = Utf8(ManifestSignature.Sign(m.ToText(), Key));
                srv.Files["feed.txt"] = Utf8(feed);
                using (Bitmap bmp = new Bitmap(32, 20))
                using (MemoryStream png = new MemoryStream())
                {
                    bmp.Save(png, ImageFormat.Png);
                    srv.Files["bg.png"] = png.ToArray();
                }
                // A trusted config is already on disk before the run, and the run must replace it
                // with the values from the verified manifest.
                LocalCache.WriteText("confiavel.txt", "feed\t" + srv.Base + "feed.txt\nallow\t127.0.0.1\n");
                // A cached image for a URL the feed no longer names; the run must delete it.
                string stale = LocalCache.ImagePath("https://127.0.0.1/antiga.png");
                File.WriteAllText(stale, "x");

                // The --url argument points the bootstrap at the test server, where it finds
                // manifest.txt.
                Bootstrap boot = new Bootstrap(new[] { "--url=" + srv.Base });
                Trusting(delegate { boot.Run(delegate { }); });

                Assert.Null(boot.ManifestError);
                Assert.Equal("9.9", boot.Manifest.Version);
                TrustedConfig saved = TrustedConfig.Load();
                Assert.Equal(m.Mirrors, saved.Mirrors);
                Assert.Equal(m.FeedUrl, saved.FeedUrl);
                Assert.Equal(m.AllowedHosts, saved.AllowedHosts);
                Assert.True(boot.FeedFresh);
                Assert.Equal("Teste", boot.Feed.Tagline);
                Assert.Equal(feed, LocalCache.ReadText("feed.txt"));
                // 32 is the width of the bitmap served as bg.png, which shows the decoded image is
                // the downloaded one.
                Assert.Equal(32, boot.Background.Width);
                Assert.True(File.Exists(LocalCache.ImagePath(srv.Base + "bg.png")));
                Assert.False(File.Exists(stale));
            }
        }

        [Fact]
        public void RunReportsAnUntrustedManifestApartFromANetworkFailure()
        {
            Temp.NewCache();
            // The trusted config points the feed at port 1, so any feed download in this test
            // fails.
            LocalCache.WriteText("confiavel.txt", "feed\thttps://127.0.0.1:1/feed.txt\n");
            using (TlsServer srv = new TlsServer())
            {
                // The manifest is signed with a different, throwaway key, so verification against
                // the trusted key must fail.
                srv.Files["manifest.txt"] = Utf8(ManifestSignature.Sign(Sample(srv.Base).ToText(), ManifestSignature.GenerateKeyXml(1024)));
                Bootstrap boot = new Bootstrap(new[] { "--url=" + srv.Base });
                Trusting(delegate { boot.Run(delegate { }); });
                Assert.True(boot.ManifestUntrusted);
                Assert.Null(boot.Manifest);
                Assert.Contains("assinatura", boot.ManifestError);
            }

            // After the server is gone, a cached feed is the only feed source left, and Run must
            // fall back to it.
            LocalCache.WriteText("feed.txt", "RALLALIO-LAUNCHER 1\ntagline\tGuardado\n");
            // Port 1 on loopback gives a connection failure, which must be reported as a network
            // error and not as an untrusted manifest.
            Bootstrap off = new Bootstrap(new[] { "--url=https://127.0.0.1:1/" });
            off.Run(delegate { });
            Assert.False(off.ManifestUntrusted);
            Assert.Equal("Verifique sua internet e tente de novo.", off.ManifestError);
            Assert.Equal("Guardado", off.Feed.Tagline);
            Assert.False(off.FeedFresh);
        }

        [Fact]
        public void SelfUpdateReplacesTheLauncherOnlyWithAMatchingFile()
        {
            string dir = Temp.Dir(), exe = Path.Combine(dir, "RallaLio-Updater.exe");
            File.WriteAllText(exe, "velho");
            byte[] fresh = Utf8("launcher novo");
            using (TlsServer srv = new TlsServer())
            {
                srv.Files["RallaLio-Updater.exe"] = fresh;
                UpdateEngine eng = new UpdateEngine(srv.Base, dir);
                // The size matches the served file and only the hash differs, so this rejection
                // depends on the hash check alone.
                eng.Manifest = new Manifest { UpdaterName = "RallaLio-Updater.exe", UpdaterSize = fresh.Length, UpdaterSha = Sha(Utf8("outro")) };
                Assert.False(eng.TrySelfUpdate(exe));
                Assert.Equal("velho", File.ReadAllText(exe));

                eng.Manifest.UpdaterSha = Sha(fresh);
                Assert.True(eng.TrySelfUpdate(exe));
                Assert.Equal(fresh, File.ReadAllBytes(exe));
                // The replaced launcher is kept beside the new one as exe + ".old".
                Assert.Equal("velho", File.ReadAllText(exe + ".old"));
            }
        }

        /// <summary>
        /// Adds a manifest entry with the uncompressed size and hash, the gzip length in Z, and the
        /// Keep flag. The gzip blob is stored under the server path that Manifest.BlobPath derives
        /// from the content hash.
        /// </summary>
        static void Publish(TlsServer srv, Manifest m, string path, string text, bool keep)
        {
            byte[] data = Utf8(text), gz = Gz(data);
            m.Files.Add(new ManifestEntry { Path = path, Size = data.Length, Sha = Sha(data), Z = gz.Length, Keep = keep });
            srv.Files[Manifest.BlobPath(Sha(data))] = gz;
        }

        [Fact]
        public void ClientIsInstalledCheckedUpdatedAndCleaned()
        {
            // maps/velho.dat matches the cleanup pattern maps/ but is not in the manifest, so it
            // must be deleted; outro.txt is outside that pattern and must survive.
            string root = Temp.Dir(), tmp = Temp.Dir(), hashes = Path.Combine(tmp, "hashes.txt");
            string exe = Path.Combine(root, "system", "l2.exe"), ini = Path.Combine(root, "system", "fe.ini");
            Directory.CreateDirectory(Path.Combine(root, "maps"));
            File.WriteAllText(Path.Combine(root, "maps", "velho.dat"), "x");
            File.WriteAllText(Path.Combine(root, "outro.txt"), "fica");
            // A cancel predicate that never asks to stop; the check at 165 passes one that always
            // does.
            Func<bool> never = delegate { return false; };
            long bytes = 0;
            Action<long> count = delegate(long n) { bytes += n; };
            using (TlsServer srv = new TlsServer())
            {
                Manifest m = new Manifest();
                Publish(srv, m, "system/l2.exe", "jogo", false);
                Publish(srv, m, "system/fe.ini", "config", true);
                Publish(srv, m, "maps/a/b.dat", "mapa", false);
                m.Cleanup.Add(new CleanupRule { Id = "Mapas", Pattern = "maps/" });
                UpdateEngine eng = new UpdateEngine(srv.Base, tmp);
                eng.Manifest = m;

                // On an empty root all three files are missing, so all three need fetching.
                List<ManifestEntry> fetch = eng.Check(root, new HashCache(hashes), count, never);
                Assert.Equal(3, fetch.Count);
                // The counter is reset so that only the bytes reported by Update are compared with
                // m.TotalZ.
                bytes = 0;
                eng.Update(root, fetch, new HashCache(hashes), count, never);
                Assert.Equal(m.TotalZ, bytes);
                Assert.Equal("jogo", File.ReadAllText(exe));
                Assert.Equal("config", File.ReadAllText(ini));
                Assert.Equal("mapa", File.ReadAllText(Path.Combine(root, "maps", "a", "b.dat")));
                Assert.False(File.Exists(Path.Combine(root, "maps", "velho.dat")));
                Assert.True(File.Exists(Path.Combine(root, "outro.txt")));

                // Uma conferência que precisasse ler algum arquivo seria cancelada: tudo vem do cache.
                Assert.Empty(eng.Check(root, new HashCache(hashes), count, delegate { return true; }));

                // fe.ini was published with Keep true, so a local edit must not put it back on the
                // fetch list; the edit to l2.exe must.
                File.WriteAllText(ini, "minha config");
                File.WriteAllText(exe, "mexido");
                fetch = eng.Check(root, new HashCache(hashes), count, never);
                Assert.Equal(new[] { "system/l2.exe" }, fetch.ConvertAll(delegate(ManifestEntry e) { return e.Path; }));
                eng.Update(root, fetch, new HashCache(hashes), count, never);
                Assert.Equal("jogo", File.ReadAllText(exe));
                Assert.Equal("minha config", File.ReadAllText(ini));

                File.WriteAllText(exe, "mexido");
                // m.Files[0] is system/l2.exe. Its blob now decompresses to "jogX", which has the
                // same 4-byte length as "jogo", so only the hash check can catch it.
                srv.Files[Manifest.BlobPath(m.Files[0].Sha)] = Gz(Utf8("jogX"));
                fetch = eng.Check(root, new HashCache(hashes), count, never);
                Exception ex = Assert.Throws<InvalidDataException>(delegate { eng.Update(root, fetch, new HashCache(hashes), count, never); });
                Assert.Contains("system/l2.exe", ex.Message);
                // The failed update leaves the existing file unchanged.
                Assert.Equal("mexido", File.ReadAllText(exe));
            }
        }
    }
}
