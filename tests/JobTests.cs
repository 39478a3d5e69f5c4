using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace LanleNo.Tests
{
    // Chaque job lancé comme un utilisateur le lance : LanleNo.exe sous Mono, dans un processus,
    // avec le serveur et l'app remplaçants.
    public class JobTests
    {
        static readonly string Exe = Path.Combine(Site.Build, "LanleNo.exe");

        [Fact]
        public void RenderPreviewDrawsTheSevenStates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanleno-preview-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, Site.Mono(Exe, "--render-preview \"" + dir + "\""));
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
            Assert.Equal(0, Site.Mono(Exe, "--selftest"));
        }

        [Fact]
        public void UpToDateStartsTheApp()
        {
            using (Site s = new Site())
            {
                Assert.Equal(0, s.Run(""));
                Assert.Contains("à jour (1.0.0)", s.Log);
                Assert.Equal(new[] { "--abp-from-updater" }, s.AppLaunches(1));
                Site.WaitAppGone();
                Assert.Equal(0, s.Run("--quiet"));
                Assert.Equal("--abp-from-updater --abp-quiet-restart", s.AppLaunches(2)[1]);
            }
        }

        [Fact]
        public void NoValidNumberStartsTheApp()
        {
            using (Site s = new Site())
            {
                s.VersionJson("{\"app\":\"v2\"}");
                Assert.Equal(0, s.Run("--quiet"));
                Assert.Contains("sans numéro d'app valide", s.Log);
                Assert.Single(s.AppLaunches(1));
            }
        }

        [Fact]
        public void MarkedBadVersionIsSkippedUnlessApply()
        {
            using (Site s = new Site())
            {
                s.VersionJson("{\"app\":\"2.0.0\"}");
                File.WriteAllText(Path.Combine(s.State, "rollback.json"), "{\"badVersion\":\"2.0.0\"}");
                Assert.Equal(0, s.Run("--quiet"));
                Assert.Contains("2.0.0 a déjà échoué", s.Log);
                Assert.Single(s.AppLaunches(1));
                Site.WaitAppGone();
                s.Run("--quiet --apply");
                Assert.Contains("mise à jour nécessaire : 1.0.0 → 2.0.0", s.Log);
            }
        }

        [Fact]
        public void OpenAppIsOnlyRelayed()
        {
            using (Site s = new Site())
            using (Process app = s.StartApp())
            {
                Assert.Equal(0, s.Run("--quiet"));
                Assert.Contains("simple relais", s.Log);
                Assert.DoesNotContain("à jour", s.Log);
                Assert.Equal(2, s.AppLaunches(2).Length);
            }
        }

        [Fact]
        public void WaitPidWaitsThenChecks()
        {
            using (Site s = new Site())
            using (Process caller = Site.Start("sleep", "2"))
            {
                Stopwatch sw = Stopwatch.StartNew();
                Assert.Equal(0, s.Run("--quiet --wait-pid " + caller.Id));
                Assert.True(sw.ElapsedMilliseconds > 1500);
                Assert.Contains("à jour (1.0.0)", s.Log);
            }
        }

        [Fact]
        public void ApplyWaitsForTheAppToClose()
        {
            using (Site s = new Site())
            using (Process app = s.StartApp())
            {
                Assert.Equal(0, s.Run("--quiet --apply"));
                Assert.True(app.HasExited);
                Assert.Contains("à jour (1.0.0)", s.Log);
            }
        }

        [Fact]
        public void UnverifiedManifestIsRefused()
        {
            using (Site s = new Site())
            {
                byte[] before = File.ReadAllBytes(s.App);
                s.Publish(s.Pub, "2.0.0", s.Source("2.0.0", "ABP Trigger APP.exe", "nouvelle version"), 1 << 20);
                Assert.Equal(1, s.Run("--quiet"));
                Assert.Contains("signature du manifeste invalide", s.Log);
                Assert.Equal(before, File.ReadAllBytes(s.App));
                Assert.Single(s.AppLaunches(1));
            }
        }

        [Fact]
        public void LogIsMovedPastOneMiB()
        {
            using (Site s = new Site())
            {
                string log = Path.Combine(s.State, "updater.log");
                File.WriteAllText(log, new string('x', 1024 * 1024 + 1));
                Assert.Equal(0, s.Run("--quiet"));
                Assert.Equal(1024 * 1024 + 1, new FileInfo(log + ".1").Length);
                Assert.Contains("à jour (1.0.0)", s.Log);
                Assert.True(new FileInfo(log).Length < 4096);
            }
        }
    }
}
