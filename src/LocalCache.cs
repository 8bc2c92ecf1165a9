using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RallaLio
{
    // Pasta de cache do launcher (RallaLio em LocalApplicationData): configuração
    // confiável, feed, imagens, pasta do jogo e hashes. Tudo é best-effort.
    internal static class LocalCache
    {
        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaLio"); }
        }

        public static string ReadText(string name)
        {
            try { return File.ReadAllText(Path.Combine(Dir, name), Encoding.UTF8); }
            catch { return null; }
        }

        public static void WriteText(string name, string text)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string path = Path.Combine(Dir, name);
                File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch { }
        }

        // Cópia local de uma imagem do feed, com o nome do SHA-256 do endereço.
        public static string ImagePath(string url)
        {
            try
            {
                string dir = Path.Combine(Dir, "images");
                Directory.CreateDirectory(dir);
                using (SHA256 sha = Util.NewSha())
                    return Path.Combine(dir, Util.Hex(sha.ComputeHash(new UTF8Encoding(false).GetBytes(url))));
            }
            catch { return null; }
        }

        public static void KeepOnlyImages(List<string> keep)
        {
            try
            {
                foreach (string f in Directory.GetFiles(Path.Combine(Dir, "images")))
                    if (!keep.Contains(f)) File.Delete(f);
            }
            catch { }
        }
    }
}
