/*
 * Sets the launcher's look. Palette starts from fixed colours, lets feed colours override eight of
 * them, and derives two more from the result with Gfx.Mix. Fonts loads the embedded Cinzel files
 * once into a private collection and hands out cached Font objects by size. It falls back to
 * installed fonts when a file cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RallaLio
{
    // Identidade visual: cores padrão, sobrepostas pelas cores do feed.
    internal sealed class Palette
    {
        public Color Gold = Color.FromArgb(0xD6, 0xB2, 0x6E);
        public Color GoldLight = Color.FromArgb(0xF4, 0xDD, 0xA8);
        public Color GoldDeep = Color.FromArgb(0xA8, 0x80, 0x40);
        public Color Back = Color.FromArgb(0x12, 0x11, 0x10);
        public Color Surface = Color.FromArgb(0x1D, 0x1B, 0x18);
        /// <summary>
        /// Empty until From computes it; the same holds for Faint.
        /// </summary>
        public Color SurfaceHover;
        public Color Border = Color.FromArgb(0x3E, 0x38, 0x30);
        public Color Text = Color.FromArgb(0xED, 0xE6, 0xD8);
        public Color Muted = Color.FromArgb(0x92, 0x8A, 0x7D);
        public Color Faint;
        /// <summary>
        /// Fixed colours that no feed key can change.
        /// </summary>
        public readonly Color Ok = Color.FromArgb(0x92, 0xCC, 0x96);
        public readonly Color Error = Color.FromArgb(0xE6, 0x7E, 0x6C);
        public readonly Color Discord = Color.FromArgb(0x7A, 0x87, 0xF7);
        public readonly Color OnGold = Color.FromArgb(0x2C, 0x1F, 0x0C);

        /// <summary>
        /// The derived colours are computed after the overrides, so they follow a feed's surface,
        /// text, muted and back colours. With the defaults, the hover red is 29 + 0.08 × (237 − 29)
        /// = 45.64, rounded to 46.
        /// </summary>
        public static Palette From(LauncherFeed feed)
        {
            Palette p = new Palette();
            Color c;
            if (feed.Colors.TryGetValue("gold", out c)) p.Gold = c;
            if (feed.Colors.TryGetValue("gold_light", out c)) p.GoldLight = c;
            if (feed.Colors.TryGetValue("gold_deep", out c)) p.GoldDeep = c;
            if (feed.Colors.TryGetValue("back", out c)) p.Back = c;
            if (feed.Colors.TryGetValue("surface", out c)) p.Surface = c;
            if (feed.Colors.TryGetValue("border", out c)) p.Border = c;
            if (feed.Colors.TryGetValue("text", out c)) p.Text = c;
            if (feed.Colors.TryGetValue("muted", out c)) p.Muted = c;
            p.SurfaceHover = Gfx.Mix(p.Surface, p.Text, 0.08f);
            p.Faint = Gfx.Mix(p.Muted, p.Back, 0.35f);
            return p;
        }
    }

    internal static class Gfx
    {
        // Cor a caminho de b: t = 0 dá a, t = 1 dá b, canal a canal.
        public static Color Mix(Color a, Color b, float t)
        {
            // Rounds each channel, alpha included. t must stay within 0 to 1, or a channel can
            // leave 0..255 and Color.FromArgb throws. With t = 0.35, a channel of 146 moving
            // toward 18 gives 146 − 44.8 = 101.2, so 101.
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t), (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t), (int)Math.Round(a.B + (b.B - a.B) * t));
        }
    }

    internal static class Fonts
    {
        // Cinzel: arquivos TTF (SemiBold e Bold) embutidos como recursos e entregues
        // à GDI+ numa coleção privada, sem depender de fonte instalada nem de rede.
        [DllImport("gdi32.dll")]
        static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, out uint pcFonts);

        /// <summary>
        /// Declared before the two families because static fields initialise in textual order, and
        /// Load adds to this collection. If it were moved below them, Load would find it null, fail
        /// quietly, and both families would fall back.
        /// </summary>
        static readonly PrivateFontCollection collection = new PrivateFontCollection();
        static readonly FontFamily semiBold = Load("Cinzel-SemiBold.ttf", "Cinzel SemiBold");
        static readonly FontFamily bold = Load("Cinzel-Bold.ttf", "Cinzel Bold");
        /// <summary>
        /// Each font is created once per key and never disposed. The dictionary is not
        /// synchronised, so Get must not run on two threads at once.
        /// </summary>
        static readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();

        /// <summary>
        /// Returns null when the resource is missing or any step fails; the callers then treat
        /// Cinzel as absent.
        /// </summary>
        static FontFamily Load(string resource, string family)
        {
            try
            {
                byte[] data;
                using (Stream s = Program.Resource(resource))
                {
                    if (s == null) return null;
                    data = new byte[s.Length];
                    int read = 0, n;
                    while (read < data.Length && (n = s.Read(data, read, data.Length - read)) > 0) read += n;
                }
                // The unmanaged block is never freed because the collection keeps reading the font
                // from it. The same bytes are also registered with GDI through
                // AddFontMemResourceEx.
                IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, mem, data.Length);
                uint installed;
                AddFontMemResourceEx(mem, (uint)data.Length, IntPtr.Zero, out installed);
                collection.AddMemoryFont(mem, data.Length);
                // Searches by family name, since after the second load the collection holds both
                // families.
                foreach (FontFamily f in collection.Families) if (f.Name == family) return f;
            }
            catch { }
            return null;
        }

        static Font Get(string key, Func<Font> make)
        {
            Font f;
            if (!cache.TryGetValue(key, out f)) { f = make(); cache[key] = f; }
            return f;
        }

        /// <summary>
        /// Rounds to one decimal with invariant formatting: 13.04 and 13.0 share the key 13, while
        /// 13.06 becomes 13.1. The leading tag letter keeps Display, DisplayBold, Ui and UiSemibold
        /// apart.
        /// </summary>
        static string K(float px) { return Math.Round(px, 1).ToString(CultureInfo.InvariantCulture); }

        // Títulos: Cinzel. O peso é determinado pelo arquivo de fonte, não marcado à
        // força pela GDI+ (FontStyle.Bold em cima de família sem Bold dá peso sintético).
        public static Font Display(float px) { return Cinzel(semiBold, "d", px); }
        /// <summary>
        /// Falls back to the SemiBold family when the Bold file is missing, still cached under its
        /// own b key.
        /// </summary>
        public static Font DisplayBold(float px) { return Cinzel(bold ?? semiBold, "b", px); }

        // Família Cinzel mais pesada disponível; sem ela, Palatino Linotype.
        public static FontFamily BoldFamily
        {
            // When neither Cinzel family loaded, each read creates a new Palatino Linotype family
            // object.
            get { return bold ?? semiBold ?? new FontFamily("Palatino Linotype"); }
        }

        static Font Cinzel(FontFamily fam, string tag, float px)
        {
            return Get(tag + K(px), delegate {
                // Any failure building the Cinzel font drops to Palatino Linotype, the only path
                // that asks for FontStyle.Bold.
                if (fam != null) try { return new Font(fam, px, FontStyle.Regular, GraphicsUnit.Pixel); } catch { }
                return new Font("Palatino Linotype", px, FontStyle.Bold, GraphicsUnit.Pixel);
            });
        }

        // Texto da interface: Segoe UI.
        public static Font Ui(float px)
        {
            return Get("u" + K(px), delegate {
                // Sizes are in pixels, not points, so the GDI+ font is built at that pixel height
                // directly.
                return new Font("Segoe UI", px, FontStyle.Regular, GraphicsUnit.Pixel);
            });
        }

        public static Font UiSemibold(float px)
        {
            return Get("s" + K(px), delegate {
                // Segoe UI Semibold is requested by its own family name with Regular style, so the
                // weight comes from that face.
                return new Font("Segoe UI Semibold", px, FontStyle.Regular, GraphicsUnit.Pixel);
            });
        }
    }
}
