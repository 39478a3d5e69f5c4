using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanleNo.Tests
{
    // Une installation (Updater/ construit, l'app remplaçante, abp-update/app.json) et un dossier
    // de publication servi par le serveur remplaçant, comme les pose stubs/start.sh.
    sealed class Site : IDisposable
    {
        static readonly DirectoryInfo Out = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Root = Out.Parent.Parent.Parent.Parent.FullName;
        public static readonly string Build = Path.Combine(Root, "src", "bin", Out.Parent.Name, "net48");

        public readonly string Dir, Inst, State, App, Pub;
        readonly Process server;

        public Site()
        {
            Dir = Path.Combine(Path.GetTempPath(), "lanleno-" + Guid.NewGuid().ToString("N"));
            Inst = Path.Combine(Dir, "install");
            State = Path.Combine(Inst, "abp-update");
            App = Path.Combine(Inst, "ABP Trigger APP.exe");
            Pub = Path.Combine(Dir, "publish");
            Directory.CreateDirectory(Path.Combine(Inst, "Updater"));
            foreach (string f in Directory.GetFiles(Build)) File.Copy(f, Path.Combine(Inst, "Updater", Path.GetFileName(f)));
            Install("1.0.0", "ABP Trigger APP.exe", File.ReadAllBytes(Path.Combine(Build, "app-stand-in")));
            VersionJson("{\"app\":\"1.0.0\"}");
            Assert.False(Listening(), "127.0.0.1:443 est déjà pris (le serveur de stubs/start.sh ? kill $(cat run/server.pid))");
            server = Start("python3", "\"" + Path.Combine(Root, "stubs", "update_server.py") + "\" \"" + Pub + "\"");
            for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
        }

        static bool Listening()
        {
            try { using (new TcpClient("127.0.0.1", 443)) return true; }
            catch (SocketException) { return false; }
        }

        // Écrit les fichiers de l'app (chemin, contenu, ...) dans un dossier source, qu'il rend.
        public string Source(string version, params object[] files)
        {
            string src = Path.Combine(Dir, "src-" + version);
            for (int i = 0; i < files.Length; i += 2)
            {
                string p = Path.Combine(src, (string)files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, files[i + 1] as byte[] ?? System.Text.Encoding.UTF8.GetBytes((string)files[i + 1]));
            }
            return src;
        }

        public void Publish(string pub, string version, string src, int partSize)
        {
            using (Process p = Start("python3", string.Format("\"{0}\" \"{1}\" {2} \"{3}\" --part-size {4}",
                Path.Combine(Root, "stubs", "publish.py"), pub, version, src, partSize)))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        // Installe ces fichiers en tant que version installée (app.json compris).
        public void Install(string version, params object[] files)
        {
            string src = Source(version, files), scratch = Path.Combine(Dir, "pub-" + version);
            Publish(scratch, version, src, 1 << 20);
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Inst, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
            Directory.CreateDirectory(State);
            File.Copy(Path.Combine(scratch, "app", "manifest.json"), Path.Combine(State, "app.json"), true);
            using (Process p = Start("chmod", "+x \"" + App + "\"")) p.WaitForExit();
        }

        public void VersionJson(string json)
        {
            Directory.CreateDirectory(Pub);
            File.WriteAllText(Path.Combine(Pub, "version.json"), json);
        }

        public static Process Start(string file, string args)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(si);
        }

        // LanleNo.exe lancé depuis Updater/, comme par l'utilisateur ; rend son code de sortie.
        public int Run(string args)
        {
            return Mono(Path.Combine(Inst, "Updater", "LanleNo.exe"), args);
        }

        public static int Mono(string exe, string args)
        {
            using (Process p = Start("mono", "\"" + exe + "\" " + args))
            {
                Assert.True(p.WaitForExit(120000), "LanleNo.exe ne s'est pas terminé");
                return p.ExitCode;
            }
        }

        public string Log { get { return File.ReadAllText(Path.Combine(State, "updater.log")); } }

        // Lignes d'arguments notées par l'app remplaçante, une par lancement (attend la n-ième).
        public string[] AppLaunches(int n)
        {
            string f = Path.Combine(Inst, "app-args.log");
            for (int i = 0; i < 50 && (!File.Exists(f) || File.ReadAllLines(f).Length < n); i++) Thread.Sleep(100);
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        public Process StartApp() { return Start(App, ""); }

        public static void WaitAppGone()
        {
            for (int i = 0; i < 100 && Process.GetProcessesByName("ABP Trigger APP").Length > 0; i++) Thread.Sleep(100);
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(); } catch { }
            WaitAppGone();
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
