using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RallaLio
{
    internal static class Program
    {
        // Endereços de fábrica; o manifesto verificado traz os de verdade.
        public static readonly string[] DefaultAllowedHosts = { "rallalio.example" };
        public static readonly string[] DefaultBaseUrls = { "https://rallalio.example/" };

        public static Stream Resource(string name)
        {
            return typeof(Program).Assembly.GetManifestResourceStream(name);
        }

        // --url=https://... troca os espelhos por um só.
        public static string OverrideUrl(string[] args)
        {
            foreach (string a in args)
                if (a.StartsWith("--url=") && Util.IsHttpsUrl(a.Substring(6))) return a.Substring(6);
            return null;
        }

        /// <summary>
        /// The splash shows the status texts while Bootstrap.Run works on a background thread;
        /// then the launcher window opens, unless a relaunched copy takes over.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Bootstrap boot = new Bootstrap(args);
            Palette p = Palette.From(Bootstrap.CachedFeed());
            string status = "Iniciando...";

            Form splash = new Form();
            splash.Text = "RallaLio";
            splash.FormBorderStyle = FormBorderStyle.None;
            splash.StartPosition = FormStartPosition.CenterScreen;
            splash.ClientSize = new Size(420, 180);
            splash.BackColor = p.Back;
            splash.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                using (Pen pen = new Pen(p.Border)) e.Graphics.DrawRectangle(pen, 0, 0, 419, 179);
                using (Brush b = new SolidBrush(p.Gold)) e.Graphics.DrawString("RallaLio", Fonts.DisplayBold(30), b, 32, 44);
                using (Brush b = new SolidBrush(p.Muted)) e.Graphics.DrawString(status, Fonts.Ui(14), b, 34, 116);
            };
            splash.Shown += delegate
            {
                Thread t = new Thread(delegate()
                {
                    try
                    {
                        boot.Run(delegate(string s)
                        {
                            splash.BeginInvoke((MethodInvoker)delegate { status = s; splash.Invalidate(); });
                        });
                    }
                    finally { splash.BeginInvoke((MethodInvoker)splash.Close); }
                });
                t.IsBackground = true;
                t.Start();
            };
            Application.Run(splash);
            if (!boot.Restarting) Application.Run(new LauncherForm(boot));
        }
    }
}
