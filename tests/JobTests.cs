using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace LanleNo.Tests
{
    // Chaque job lancé comme un utilisateur le lance : LanleNo.exe sous Mono, dans un processus.
    public class JobTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanleNo.exe");

        static int RunUpdater(string args)
        {
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args);
            si.UseShellExecute = false;
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(si))
            {
                Assert.True(p.WaitForExit(120000), "LanleNo.exe ne s'est pas terminé");
                return p.ExitCode;
            }
        }

        [Fact]
        public void RenderPreviewDrawsTheSevenStates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanleno-preview-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, RunUpdater("--render-preview \"" + dir + "\""));
            string[] names = { "1-verification", "2-a-jour", "3-disponible", "4-telechargement", "5-installee", "6-impossible", "7-echec" };
            Size? size = null;
            foreach (string n in names)
            {
                using (Bitmap b = new Bitmap(Path.Combine(dir, n + ".png")))
                {
                    if (size == null) size = b.Size;
                    Assert.Equal(size, b.Size);
                    Color first = b.GetPixel(0, 0);
                    bool varied = false;
                    for (int y = 0; y < b.Height && !varied; y += 2)
                        for (int x = 0; x < b.Width && !varied; x += 2)
                            varied = b.GetPixel(x, y) != first;
                    Assert.True(varied, n + ".png est d'une seule couleur");
                }
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SelfTestImportsTheKey()
        {
            Assert.Equal(0, RunUpdater("--selftest"));
        }
    }
}
