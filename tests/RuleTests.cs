using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace LanleNo.Tests
{
    // Règles sur lesquelles reposent les jobs.
    public class RuleTests
    {
        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        [Fact]
        public void SignatureRefusals()
        {
            byte[] data = Encoding.UTF8.GetBytes("{\"format\":1}");
            Assert.False(Sig.Verify(data, Convert.ToBase64String(new byte[63])));
            Assert.False(Sig.Verify(data, "pas du base64 !"));
            byte[] wrong = new byte[64];
            for (int i = 0; i < wrong.Length; i++) wrong[i] = 1;
            Assert.False(Sig.Verify(data, Convert.ToBase64String(wrong)));
        }

        static string Manifest(string head, string files)
        {
            return "{\"format\":1,\"kind\":\"app\",\"version\":\"1.0.0\"" + head + ",\"files\":[" + files + "]}";
        }

        static string File(string path, string extra = "")
        {
            return "{\"path\":\"" + path + "\",\"size\":1,\"sha256\":\"" + Sha + "\"" + extra + "}";
        }

        [Fact]
        public void ParseManifestRefusals()
        {
            Assert.Equal("data/a.txt", Format.ParseManifest(Manifest("", File("data/a.txt")), "app").Files[0].Path);
            string[][] refused =
            {
                new[] { "{pas du json", "illisible" },
                new[] { Manifest("", File("a")).Replace("\"format\":1", "\"format\":2"), "format" },
                new[] { Manifest("", File("a")), "mauvais type", "updater" },
                new[] { Manifest("", File("a")).Replace("1.0.0", "1.x"), "version du manifeste" },
                new[] { Manifest(",\"minUpdaterVersion\":\"abc\"", File("a")), "minUpdaterVersion" },
                new[] { Manifest("", ""), "liste de fichiers" },
                new[] { Manifest("", File("../a")), "chemin refusé" },
                new[] { Manifest("", File("/a")), "chemin refusé" },
                new[] { Manifest("", File("a//b")), "chemin refusé" },
                new[] { Manifest("", File("a\\\\..\\\\b")), "chemin refusé" },
                new[] { Manifest("", File("a.")), "chemin refusé" },
                new[] { Manifest("", File("data/nul.txt")), "chemin refusé" },
                new[] { Manifest("", File("a:b")), "chemin refusé" },
                new[] { Manifest("", File("A.txt") + "," + File("a.txt")), "en double" },
                new[] { Manifest("", File("a").Replace(Sha, Sha.ToUpperInvariant())), "empreinte invalide" },
                new[] { Manifest("", File("a").Replace("\"size\":1", "\"size\":\"1\"")), "taille invalide" },
                new[] { Manifest("", File("a", ",\"parts\":65")), "nombre de morceaux" },
                new[] { Manifest("", File("a", ",\"parts\":0")), "nombre de morceaux" },
                new[] { Manifest("", File("Updater/LanleNo.exe")), "vise" },
            };
            foreach (string[] c in refused)
            {
                UpdateError e = Assert.Throws<UpdateError>(() => Format.ParseManifest(c[0], c.Length > 2 ? c[2] : "app"));
                Assert.Contains(c[1], e.Message);
            }
        }

        [Fact]
        public void VersionRules()
        {
            Assert.Equal(0, Format.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(1, Format.CompareVersions("1.10", "1.9"));
            Assert.Equal(-1, Format.CompareVersions("1.2.0", "1.2.0.1"));
            Assert.True(Format.IsVersion("1.2.3.4"));
            foreach (string v in new[] { "1.2.3.4.5", "1234567", "1.a", "1.", "", null })
                Assert.False(Format.IsVersion(v), v);
        }

        [Fact]
        public void DownloadObjectRefusals()
        {
            using (Site s = new Site())
            {
                Net.Init();
                string dest = Path.Combine(s.Dir, "objet");
                // Objet servi : "hello" en gzip, rangé sous l'empreinte annoncée.
                string dir = Path.Combine(s.Pub, "app", "objects", Sha.Substring(0, 2));
                Directory.CreateDirectory(dir);
                using (FileStream f = System.IO.File.Create(Path.Combine(dir, Sha + ".bin")))
                using (GZipStream z = new GZipStream(f, CompressionMode.Compress))
                    z.Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                object[][] cases =
                {
                    new object[] { 5L, "empreinte incorrecte" },
                    new object[] { 6L, "tronqué" },
                    new object[] { 4L, "fichier plus gros" },
                };
                foreach (object[] c in cases)
                {
                    ManifestFile mf = new ManifestFile { Path = "objet", Size = (long)c[0], ZSize = 100, Sha256 = Sha };
                    UpdateError e = Assert.Throws<UpdateError>(() => Net.DownloadObject("https://app.update.trigger.example/app/", dest, mf, null));
                    Assert.Contains((string)c[1], e.Message);
                    Assert.False(System.IO.File.Exists(dest));
                }
            }
        }
    }
}
