using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace LanleNo.Tests
{
    // L'installation après la signature (qu'aucun manifeste d'ici ne peut porter), puis les deux
    // retours arrière : par la surveillance de la nouvelle version, et au troisième démarrage.
    public class InstallTests
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanleNoTests";

        static byte[] Big()
        {
            byte[] b = new byte[300000];
            new Random(7).NextBytes(b);
            return b;
        }

        // 1.0.0 installée (l'app, data/readme.txt, old.txt), 2.0.0 publiée et installée : readme
        // changé, big.bin en trois morceaux, data/copie.txt identique au readme, l'app inchangée,
        // old.txt retiré.
        static Site Installed()
        {
            Site s = new Site();
            byte[] app = File.ReadAllBytes(s.App);
            s.Install("1.0.0", "ABP Trigger APP.exe", app, "data/readme.txt", "v1", "old.txt", "ancien");
            s.Publish(s.Pub, "2.0.0", s.Source("2.0.0", "ABP Trigger APP.exe", app, "data/readme.txt", "v2", "data/copie.txt", "v2", "big.bin", Big()), 120000);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Uninstall))
            {
                k.SetValue("DisplayName", "ABP Trigger APP");
                k.SetValue("InstallLocation", s.Inst);
                k.SetValue("DisplayVersion", "1.0.0");
            }
            Ctx.InstDir = s.Inst; Ctx.AppExe = s.App; Ctx.StateDir = s.State;
            Net.Init();
            try
            {
                Manifest m = Format.ParseManifest(File.ReadAllText(Path.Combine(s.Pub, "app", "manifest.json")), "app");
                Assert.Equal(3, m.Files.Find(f => f.Path == "big.bin").Parts);
                using (UpdateForm form = new UpdateForm(s.App)) Program.ApplyManifest(m, form);
                return s;
            }
            catch { s.Dispose(); throw; }
        }

        static string DisplayVersion()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Uninstall)) return k.GetValue("DisplayVersion") as string;
        }

        static void AssertRolledBack(Site s)
        {
            Assert.Equal("v1", File.ReadAllText(Path.Combine(s.Inst, "data", "readme.txt")));
            Assert.Equal("ancien", File.ReadAllText(Path.Combine(s.Inst, "old.txt")));
            Assert.False(File.Exists(Path.Combine(s.Inst, "big.bin")));
            Assert.Contains("\"version\":\"1.0.0\"", File.ReadAllText(Path.Combine(s.State, "app.json")));
            Assert.Contains("\"badVersion\":\"2.0.0\"", File.ReadAllText(Path.Combine(s.State, "rollback.json")));
            Assert.False(File.Exists(Path.Combine(s.State, "pending.json")));
            Assert.False(Directory.Exists(Path.Combine(s.State, "backup")));
            Assert.Equal("1.0.0", DisplayVersion());
        }

        [Fact]
        public void InstallThenMonitorRollsBackAnAppThatExits()
        {
            using (Site s = Installed())
            {
                Assert.Equal("v2", File.ReadAllText(Path.Combine(s.Inst, "data", "readme.txt")));
                Assert.Equal(Big(), File.ReadAllBytes(Path.Combine(s.Inst, "big.bin")));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(s.Inst, "data", "copie.txt")));
                Assert.False(File.Exists(Path.Combine(s.Inst, "old.txt")));
                Assert.Equal("ancien", File.ReadAllText(Path.Combine(s.State, "backup", "files", "old.txt")));
                Assert.Contains("data/readme.txt", File.ReadAllText(Path.Combine(s.State, "backup", "journal.json")));
                Assert.Contains("\"version\":\"2.0.0\"", File.ReadAllText(Path.Combine(s.State, "app.json")));
                Assert.Contains("\"attempts\":0", File.ReadAllText(Path.Combine(s.State, "pending.json")));
                Assert.False(Directory.Exists(Path.Combine(s.State, "staging")));
                Assert.Equal("2.0.0", DisplayVersion());

                using (UpdateForm form = new UpdateForm(s.App)) Program.MonitorNewVersion(s.StartApp(), form);
                AssertRolledBack(s);
            }
        }

        [Fact]
        public void ThirdStartWithoutConfirmationRollsBack()
        {
            using (Site s = Installed())
            {
                s.VersionJson("{\"app\":\"2.0.0\"}");
                File.WriteAllText(Path.Combine(s.State, "pending.json"), "{\"version\":\"2.0.0\",\"attempts\":2}");
                Assert.Equal(0, s.Run("--quiet"));
                AssertRolledBack(s);
                Assert.Contains("2.0.0 a déjà échoué", s.Log);
            }
        }
    }
}
