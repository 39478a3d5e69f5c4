/*
 * Runs a single-window updater that takes a lock for one install folder, compares a remote version
 * number with the installed state, and then either relaunches the app or installs a signed
 * manifest. Run starts one background thread that does all the work. That thread drives the form
 * through its status, verdict and close calls, while Application.Run keeps the UI thread alive.
 * Changed files are staged and hash-checked under the state folder first. Originals are then moved
 * into a backup, and a journal of those moves is written before app.json and a pending marker
 * record the new version. While the pending marker exists, the new version counts as unconfirmed,
 * so a later start or the post-launch monitor can restore from the journal and mark that version
 * as bad.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace LanleNo
{
    // ============================================================
    //  Updater ABP Trigger APP — une fenêtre graphique.
    //
    //  • le manifeste app/manifest.json est signé et vérifié avant usage ;
    //  • chaque fichier est établi par le sha256 du manifeste ;
    //  • le téléchargement et l'installation se font dans la fenêtre ;
    //  • on sauvegarde le dossier de l'app, on remplace fichier par fichier ;
    //  • elle relance l'app, observe son démarrage, puis s'efface. Un verrou unique l'empêche de tourner en double.
    // ============================================================
    internal static class Program
    {
        // Délais cadencés (voulu : le progrès doit être visible, pas un clignotement) :
        const int MinCheckMs     = 1400;
        /// <summary>
        /// Pause after each verdict so it can be read. Hold skips it in quiet mode, and a soft
        /// postponement waits this plus 600 ms.
        /// </summary>
        const int VerdictHoldMs  = 950;

        /// <summary>
        /// Shared by Flow and RenderPreview, so the preview image of the checking state shows the
        /// same text as a live run.
        /// </summary>
        const string CheckTitle    = "Vérification des mises à jour";
        const string CheckSubtitle = "On s'assure que tu as la dernière version d'ABP Trigger APP.";

        /// <summary>
        /// Sets the process's explicit AppUserModelID, which Windows uses to group taskbar buttons.
        /// The result is ignored, and Main wraps the call in try/catch.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        /// <summary>
        /// All state files live under Ctx.StateDir. pending.json marks an installed but unconfirmed
        /// version together with its attempt count.
        /// </summary>
        static string PendingFile  { get { return Path.Combine(Ctx.StateDir, "pending.json"); } }
        /// <summary>
        /// app.json holds the installed manifest. Its version field is what LocalAppVersion
        /// compares with the remote number.
        /// </summary>
        static string AppStateFile { get { return Path.Combine(Ctx.StateDir, "app.json"); } }
        /// <summary>
        /// rollback.json names the version last rolled back, which CheckRemoteVersion skips outside
        /// apply mode.
        /// </summary>
        static string BadFile      { get { return Path.Combine(Ctx.StateDir, "rollback.json"); } }
        /// <summary>
        /// Staged downloads are named by their SHA-256, so a file already fetched and verified
        /// survives a failed run and is reused.
        /// </summary>
        static string StagingDir   { get { return Path.Combine(Ctx.StateDir, "staging"); } }
        /// <summary>
        /// Holds moved-out originals under files, plus the journal and app.previous.json.
        /// ApplyManifest clears it before each install.
        /// </summary>
        static string BackupDir    { get { return Path.Combine(Ctx.StateDir, "backup"); } }

        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Outils de dev : auto-test et captures PNG de chaque état (pas de réseau).
            for (int i = 0; i < args.Length; i++)
            {
                // Flags are scanned before Ctx.Init, the lock and Net.Init, so both dev tools run
                // without taking the install lock.
                if (args[i] == "--selftest")
                {
                    // 0 means the signature self-test passed and the version parser accepts
                    // UpdaterVersion. 3 means the parser rejected it. 4 means the self-test threw.
                    try { Sig.SelfTest(); return Format.IsVersion(Ctx.UpdaterVersion) ? 0 : 3; }
                    catch { return 4; }
                }
                // The folder must follow the flag. A trailing --render-preview with no value is
                // ignored, and a normal start follows.
                if (args[i] == "--render-preview" && i + 1 < args.Length) return RenderPreview(args[i + 1]);
            }

            // Le mode compatibilité de Windows (donné au raccourci) ne doit PAS hériter dans l'app.
            try { Environment.SetEnvironmentVariable("__COMPAT_LAYER", null); } catch { }
            // Identité Windows propre à l'app.
            try { SetCurrentProcessExplicitAppUserModelID("online.brirador.trigger"); } catch { }

            // If the context can't be built, the process exits with 5 before any window or lock
            // exists.
            try { Ctx.Init(args); }
            catch { return 5; }

            Net.Init();  // avant tout appel HTTPS.

            // Visual styles and the text rendering default must be set before the first form is
            // created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Verrou unique : une seule mise à jour à la fois ; sans mise à jour, on se contente de relancer l'app.
            bool ours;
            // The lock name comes from the install folder: the SHA-256 of its lower-cased path,
            // cut to the first 16 hex characters. Two installs therefore don't block each other,
            // and the same path in different letter case maps to one lock. The Local\ prefix
            // scopes it to the session.
            string lockName = "Local\\ABPTriggerAppUpdater-" + Net.Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Ctx.InstDir.ToLowerInvariant()))).Substring(0, 16);
            // With initiallyOwned true, ours tells whether this process created and holds the
            // mutex. Disposing it when the using block ends releases it.
            using (Mutex m = new Mutex(true, lockName, out ours))
            {
                // Another updater holds the lock for this folder. This one exits with 0 and starts
                // the app only when an app process is already counted.
                if (!ours)
                {
                    if (Procs.CountAppProcesses() > 0) LaunchApp();   // l'app était peut-être encore en train de se fermer
                    return 0;
                }
                try
                {
                    // Exit codes seen from Main: 0 for done, 1 for failure, 2 when the app did not
                    // close in apply mode, and 5 for a bad context. Codes 3, 4 and 6 come only
                    // from the dev tools.
                    return Run();
                }
                catch (Exception ex)
                {
                    // Last-resort handler. The app is started only if none is counted, so a
                    // failure here still hands over to the app without opening a second copy.
                    Log.W("erreur inattendue : " + ex);
                    if (Procs.CountAppProcesses() == 0) LaunchApp();   // ne jamais bloquer l'utilisateur
                    return 1;
                }
            }
        }

        // ---------------------------------------------------------
        //  Déroulé : vérifier → (annonce → télécharger → installer → redémarrer) | fermer
        // ---------------------------------------------------------
        static int Run()
        {
            // Logs the parsed flags first, so every run's mode appears in the log.
            Log.W("démarrage — inst=" + Ctx.InstDir + " apply=" + Ctx.Apply + " quiet=" + Ctx.Quiet + " waitPid=" + Ctx.WaitPid);

            // Démarrage normal (manuel, raccourci, service) alors que l'app tourne déjà : on ne vérifie pas.
            if (!Ctx.Apply && Ctx.WaitPid <= 0 && Procs.CountAppProcesses() > 0)
            {
                Log.W("app déjà ouverte — simple relais.");
                LaunchApp();
                return 0;
            }

            // The form receives the app's executable path. It is created on the UI thread, which
            // then runs its message loop.
            UpdateForm form = new UpdateForm(Ctx.AppExe);
            int code = 0;

            // code is written by the worker and read after Application.Run returns and the join.
            // If the worker never sets it, it stays 0.
            Thread worker = new Thread(delegate () { code = Flow(form); });
            worker.IsBackground = true;

            // Quiet mode starts the worker at once, without waiting for the form to be shown.
            if (Ctx.Quiet)
            {
                form.MakeQuiet();
                // Reading Handle creates the window handle even though the form is never shown, so
                // the form already has a handle when the worker starts calling it.
                IntPtr created = form.Handle;
                worker.Start();
            }
            else
            {
                // Visible mode starts the worker on the Shown event, after the window is on
                // screen.
                form.Shown += delegate (object s, EventArgs e) { worker.Start(); };
            }

            // Blocks until the form closes, which the worker requests through CloseSafe when Flow
            // ends.
            Application.Run(form);

            // If the window closed while the worker is still running, this waits up to 60 s for
            // it. As a background thread it would otherwise end with the process, and code would
            // keep whatever value it held then.
            if (worker.IsAlive) worker.Join(60000);
            return code;
        }

        // ---------------------------------------------------------
        //  Tout le travail, dans le thread de fond (touche le formulaire via ses méthodes thread-safe).
        // ---------------------------------------------------------
        static int Flow(UpdateForm form)
        {
            // Started before any waiting, so the minimum check time counts from the start of the
            // work.
            Stopwatch cadre = Stopwatch.StartNew();
            try
            {
                // Apply means an install was requested, and WaitPid names a process to outlive.
                // Both first let the app close.
                if (Ctx.Apply || Ctx.WaitPid > 0)
                {
                    if (Ctx.Apply) form.SetStatus("Préparation de la mise à jour", "Fermeture d'ABP Trigger APP…", -1);
                    // Waits up to 20 s for the given process. The result is not checked, because
                    // the checks after it decide.
                    if (Ctx.WaitPid > 0) Procs.WaitPid(Ctx.WaitPid, 20000);
                    // In apply mode the app must be gone within 20 s. Otherwise the install is
                    // postponed with code 2 and no file is touched.
                    if (Ctx.Apply && !Procs.WaitAppExit(20000))
                    {
                        Log.W("l'app ne s'est pas fermée — mise à jour reportée.");
                        form.CloseSafe();
                        return 2;
                    }
                    // Without apply, an app still running after the wait means it was reopened, so
                    // the updater hands over and stops.
                    if (!Ctx.Apply && Procs.CountAppProcesses() > 0)
                    {
                        Log.W("une autre instance de l'app tourne — simple relais.");
                        LaunchApp();
                        form.CloseSafe();
                        return 0;
                    }
                }

                form.SetStatus(CheckTitle, CheckSubtitle, -1);
                // Runs before the version check, so a rollback has already rewritten app.json and
                // rollback.json by the time LocalAppVersion and BadVersion read them.
                HandlePendingAtStart();    // si la dernière mise à jour n'a pas démarré : retour à la version précédente
                CheckResult check = CheckRemoteVersion();
                // Example: if 300 ms passed since the stopwatch started, reste is 1100 and the
                // window holds that long. Anything slower than 1400 ms gives no hold.
                long reste = MinCheckMs - cadre.ElapsedMilliseconds;    // durée minimale de la vérification à l'écran
                if (reste > 0) Hold((int)reste);

                // Offline also covers a reply without a valid version number. The app opens
                // unchanged and the exit code is 0.
                if (check.Kind == CheckKind.Offline)
                {
                    form.Verdict(VerdictKind.Warning, "Vérification impossible", "Pas de réponse du serveur de mise à jour — ouverture de l'app quand même.");
                    Hold(VerdictHoldMs);
                    LaunchApp();
                    form.CloseSafe();
                    return 0;
                }
                // UpToDate and Skipped both end here with the up-to-date message.
                if (check.Kind != CheckKind.Update)
                {
                    form.Verdict(VerdictKind.Ok, "Tu es à jour",
                        (check.Local != null ? "Version " + check.Local + " — " : "") + "ouverture d'ABP Trigger APP…");
                    Hold(VerdictHoldMs);
                    LaunchApp();
                    form.CloseSafe();
                    return 0;
                }

                // A missing local version shows as ?, for example "?  →  0.30.1" when app.json is
                // absent.
                form.Verdict(VerdictKind.Available, "Mise à jour disponible",
                    (check.Local != null ? check.Local : "?") + "  →  " + check.Remote);
                Hold(VerdictHoldMs);
                // From here UpdateFlow owns the window and the exit code.
                return UpdateFlow(form, check.Remote);
            }
            catch (Exception ex)
            {
                Log.W("erreur inattendue : " + ex);
                // As in Main, the app starts only if none is counted. The window is then closed so
                // Application.Run returns.
                if (Procs.CountAppProcesses() == 0) LaunchApp();
                form.CloseSafe();
                return 1;
            }
        }

        // ---------------------------------------------------------
        //  Outil de dev : --render-preview <dossier>
        //  Rend chaque état de la fenêtre (hors écran) en PNG dans le dossier — pas de réseau.
        // ---------------------------------------------------------
        static int RenderPreview(string dir)
        {
            try
            {
                // The folder is created if needed. Any failure while rendering returns 6.
                Directory.CreateDirectory(dir);
                // The app executable is expected in the parent of the updater's own folder. It is
                // only handed to the form.
                string exe = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)), Ctx.AppExeName);
                // Each row holds the file name, state index, verdict kind, title, subtitle,
                // progress and error flag. The -1d literals must stay doubles, because
                // (double)e[5] unboxes and would throw on a boxed int.
                object[][] etats = new object[][]
                {
                    new object[] { "1-verification", 0, VerdictKind.Ok,      CheckTitle,                          CheckSubtitle,                                  -1d, false },
                    new object[] { "2-a-jour",       2, VerdictKind.Ok,      "Tu es à jour",                      "Version 0.30.1 — ouverture d'ABP Trigger APP…",-1d, false },
                    new object[] { "3-disponible",   2, VerdictKind.Available,"Mise à jour disponible",           "0.30.0  →  0.30.1",                            -1d, false },
                    new object[] { "4-telechargement",1,VerdictKind.Ok,      "Téléchargement de la mise à jour",  "3,1 / 5,1 Mo",                                 0.62, false },
                    new object[] { "5-installee",    2, VerdictKind.Ok,      "Mise à jour installée",             "Version 0.30.1 — ouverture d'ABP Trigger APP…",-1d, false },
                    new object[] { "6-impossible",   2, VerdictKind.Warning, "Vérification impossible",          "Pas de réponse du serveur de mise à jour — ouverture de l'app quand même.", -1d, false },
                    new object[] { "7-echec",        2, VerdictKind.Error,   "La mise à jour n'a pas pu se faire","Serveur de mise à jour injoignable. L'app s'ouvre dans sa version actuelle.", -1d, true }
                };
                foreach (object[] e in etats)
                {
                    // A fresh form for each state keeps one image from carrying state into the
                    // next, and it is disposed after saving.
                    using (UpdateForm f = new UpdateForm(exe))
                    {
                        f.PreviewState((int)e[1], (VerdictKind)e[2], (string)e[3], (string)e[4], (double)e[5], (bool)e[6], 300f);
                        // DrawToBitmap renders the form off screen at its client size. The PNG is
                        // named after the row's first column.
                        using (Bitmap bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
                        {
                            f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                            bmp.Save(Path.Combine(dir, (string)e[0] + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }
                return 0;
            }
            catch { return 6; }
        }

        /// <summary>
        /// Sleeps on the worker thread only. Quiet mode and non-positive durations return at once,
        /// so the cadence never slows a quiet run.
        /// </summary>
        static void Hold(int ms)
        {
            if (Ctx.Quiet) return;
            if (ms > 0) Thread.Sleep(ms);
        }

        /// <summary>
        /// Reads the version field from app.json. A missing file, unparsable JSON or a non-string
        /// value all give null, which CheckRemoteVersion treats as unknown.
        /// </summary>
        static string LocalAppVersion()
        {
            string txt = Files.ReadText(AppStateFile);
            if (txt == null) return null;
            try
            {
                Dictionary<string, object> o = Format.ParseObject(txt);
                object v;
                return o != null && o.TryGetValue("version", out v) ? v as string : null;
            }
            catch { return null; }
        }

        static CheckResult CheckRemoteVersion()
        {
            string local = LocalAppVersion();
            Dictionary<string, object> ver;
            try
            {
                // Capped at 6 s and 256 KiB. Any failure, including bad JSON, yields Offline
                // instead of an error.
                byte[] vb = Net.GetBytes("https://app.trigger.example/version.json", 6000, 256 * 1024);
                ver = Format.ParseObject(Encoding.UTF8.GetString(vb));
            }
            catch (Exception e)
            {
                Log.W("version.json injoignable (" + e.Message + ") — ouverture de l'app.");
                return new CheckResult(CheckKind.Offline, local, null);
            }
            object rv;
            string remote = null;
            // The app key wins, and version is used only when app is missing or is not a string.
            if (ver != null && ver.TryGetValue("app", out rv)) remote = rv as string;
            if (remote == null && ver != null && ver.TryGetValue("version", out rv)) remote = rv as string;
            // A missing or invalid number also counts as Offline, so the app opens unchanged.
            if (!Format.IsVersion(remote))
            {
                Log.W("version.json sans numéro d'app valide.");
                return new CheckResult(CheckKind.Offline, local, null);
            }

            // Only equality means up to date, so a remote number lower than the local one is still
            // offered as an update. With no local version the check never stops here.
            if (local != null && Format.CompareVersions(remote, local) == 0)
            {
                Log.W("à jour (" + local + ").");
                return new CheckResult(CheckKind.UpToDate, local, remote);
            }
            // Version déjà identifiée comme "mauvaise" (plantait au démarrage) → on ignore pour
            // éviter une boucle. En mode --apply (installation explicite lancée par l'app), on
            // installe quand même.
            string bad = BadVersion();
            // Exact string match. Example: if rollback.json says 0.30.1 and the server still
            // announces 0.30.1, the result is Skipped. Once 0.30.2 appears, the strings differ and
            // the update goes ahead.
            if (!Ctx.Apply && bad != null && bad == remote)
            {
                Log.W("la version " + remote + " a déjà échoué au démarrage — ignorée jusqu'à la prochaine publication.");
                return new CheckResult(CheckKind.Skipped, local, remote);
            }
            Log.W("mise à jour nécessaire : " + (local ?? "inconnue") + " → " + remote);
            return new CheckResult(CheckKind.Update, local, remote);
        }

        /// <summary>
        /// Reads the badVersion key of rollback.json with the same tolerant parsing as
        /// LocalAppVersion.
        /// </summary>
        static string BadVersion()
        {
            string txt = Files.ReadText(BadFile);
            if (txt == null) return null;
            try
            {
                Dictionary<string, object> o = Format.ParseObject(txt);
                object v;
                return o != null && o.TryGetValue("badVersion", out v) ? v as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only Update leads to an install. Offline, UpToDate and Skipped all hand over to the
        /// current app.
        /// </summary>
        enum CheckKind { UpToDate, Offline, Skipped, Update }

        /// <summary>
        /// Local is null when app.json is missing or unreadable. Remote is null for Offline.
        /// </summary>
        class CheckResult
        {
            public CheckKind Kind;
            public string Local;
            public string Remote;
            public CheckResult(CheckKind k, string local, string remote) { Kind = k; Local = local; Remote = remote; }
        }

        /// <summary>
        /// Base address for the signed manifest and the file objects. FetchManifest and
        /// ApplyManifest both append /app/ to it.
        /// </summary>
        const string UpdateBase = "https://app.update.trigger.example";

        /// <summary>
        /// Handles both error kinds raised by FetchManifest and ApplyManifest. A soft error means
        /// postponed, with code 0 after a short warning. A hard error shows a message and returns
        /// 1. Either way the current app is launched.
        /// </summary>
        static int UpdateFlow(UpdateForm form, string remote)
        {
            try
            {
                Manifest manifest = FetchManifest(remote, form);
                ApplyManifest(manifest, form);
                Log.W("mise à jour " + manifest.Version + " appliquée.");
                form.Verdict(VerdictKind.Ok, "Mise à jour installée", "Version " + manifest.Version + " — ouverture d'ABP Trigger APP…");
                Hold(VerdictHoldMs);

                // The app is launched before the form is hidden, so the process object is ready
                // for monitoring. The hidden form stays alive and can reappear for a rollback.
                Process p = LaunchApp();
                form.HideSafe();
                // Phase de monitoring : l'Updater reste en arrière-plan, observe la nouvelle version,
                // et rollback automatiquement si elle crash. Bloquant jusqu'à stabilité ou échec (30 s max).
                MonitorNewVersion(p, form);
                form.CloseSafe();
                return 0;
            }
            catch (UpdateError ue)
            {
                Log.W("échec de la mise à jour : " + ue.Message);
                if (ue.Soft)
                {
                    // Capitalize raises the message's first letter so it can open the sentence.
                    form.Verdict(VerdictKind.Warning, "Mise à jour reportée", Capitalize(ue.Message) + " — ouverture de l'app.");
                    // A soft postponement waits 600 ms longer than a normal verdict, 1550 ms in
                    // all.
                    Hold(VerdictHoldMs + 600);
                    LaunchApp();
                    form.CloseSafe();
                    return 0;
                }
                form.ShowError("La mise à jour n'a pas pu se faire", Capitalize(ue.Message) + ". L'app s'ouvre dans sa version actuelle.");
                // Waits on the form for up to 8 s before launching. Quiet runs don't wait.
                if (!Ctx.Quiet) form.WaitForContinue(8000);
                LaunchApp();
                form.CloseSafe();
                return 1;
            }
            catch (Exception e)
            {
                Log.W("échec de la mise à jour : " + e);
                // Unexpected exceptions show their raw message, without Capitalize.
                form.ShowError("La mise à jour n'a pas pu se faire", e.Message + " — l'app s'ouvre dans sa version actuelle.");
                if (!Ctx.Quiet) form.WaitForContinue(8000);
                LaunchApp();
                form.CloseSafe();
                return 1;
            }
        }

        /// <summary>
        /// Null and empty strings come back as they are. char.ToUpper uses the current culture.
        /// </summary>
        static string Capitalize(string s)
        {
            return string.IsNullOrEmpty(s) ? s : (char.ToUpper(s[0]) + s.Substring(1));
        }

        // ---------------------------------------------------------
        //  Manifeste signé → manifeste (vérifié)
        // ---------------------------------------------------------
        static Manifest FetchManifest(string remote, UpdateForm form)
        {
            form.SetStatus("Préparation de la mise à jour", "Recherche des fichiers modifiés…", -1);
            string appBase = UpdateBase.TrimEnd('/') + "/app/";

            byte[] manifestBytes;
            string sig;
            try
            {
                // The manifest is capped at 8 MiB and the signature at 4 KiB, each with a 15 s
                // timeout. A failed fetch is a hard error.
                manifestBytes = Net.GetBytes(appBase + "manifest.json", 15000, 8 * 1024 * 1024);
                // The signature file is decoded as ASCII and passed to Sig.Verify as a string.
                sig = Encoding.ASCII.GetString(Net.GetBytes(appBase + "manifest.sig", 15000, 4096));
            }
            catch (Exception e)
            {
                throw new UpdateError("serveur de mise à jour injoignable (" + e.Message + ")", false);
            }
            // Verification runs on the exact downloaded bytes before they are decoded or parsed,
            // so nothing from the manifest is used before the check.
            if (!Sig.Verify(manifestBytes, sig))
                throw new UpdateError("signature du manifeste invalide — mise à jour refusée", false);

            Manifest m = Format.ParseManifest(Encoding.UTF8.GetString(manifestBytes), "app");
            // The signed manifest must carry the version that version.json announced. A mismatch
            // is soft, because the two files can briefly disagree while a release is being
            // published.
            if (Format.CompareVersions(m.Version, remote) != 0)
                throw new UpdateError("publication en cours sur le serveur (" + m.Version + " ≠ " + remote + ")", true);
            // A manifest that needs a newer updater is postponed softly.
            if (m.MinUpdaterVersion != null && Format.CompareVersions(Ctx.UpdaterVersion, m.MinUpdaterVersion) < 0)
                throw new UpdateError("cet Updater (" + Ctx.UpdaterVersion + ") est trop ancien pour la " + m.Version + " — l'app va le mettre à jour", true);
            return m;
        }

        // état installé (app.json) → manifeste, ou null
        static Manifest ReadInstalledState()
        {
            // An unreadable or unparsable app.json gives null, which means no removals and no
            // app.previous.json for this install.
            string txt = Files.ReadText(AppStateFile);
            if (txt == null) return null;
            try { return Format.ParseManifest(txt, "app"); } catch { return null; }
        }

        // ---------------------------------------------------------
        //  Téléchargement en dehors de l'app → backup de l'app installée → remplacement des seuls fichiers modifiés
        // ---------------------------------------------------------
        internal static void ApplyManifest(Manifest m, UpdateForm form)
        {
            // The old manifest is read first. It decides which files to remove, and it is what a
            // failed replacement or a later rollback restores as app.json.
            Manifest installed = ReadInstalledState();

            form.SetStatus("Préparation de la mise à jour", "Vérification des fichiers installés…", 0.0);
            List<ManifestFile> toDownload = new List<ManifestFile>();
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long checkedBytes = 0, totalFilesBytes = 0;
            // The total size from the manifest drives the first progress band, from 0 to 0.15
            // while files are checked.
            foreach (ManifestFile f in m.Files) totalFilesBytes += f.Size;
            foreach (ManifestFile f in m.Files)
            {
                // Every path in the new manifest is kept, changed or not, so only paths absent
                // from it become removal candidates.
                keep.Add(f.Path);
                string p = Format.FullPath(f.Path);
                bool present = false;
                try
                {
                    FileInfo fi = new FileInfo(p);
                    // A file counts as present only when both size and SHA-256 match. The size
                    // test avoids hashing a file that can't match, and any read error means the
                    // file is downloaded.
                    present = fi.Exists && fi.Length == f.Size && Files.Sha256(p) == f.Sha256;
                }
                catch { present = false; }
                if (!present) toDownload.Add(f);
                checkedBytes += f.Size;
                // Example: 2 MB checked out of 8 MB gives 0.25 × 0.15 = 0.0375.
                if (totalFilesBytes > 0) form.SetStatus("Préparation de la mise à jour", "Vérification des fichiers installés…",
                    (double)checkedBytes / totalFilesBytes * 0.15);
            }
            List<string> removals = new List<string>();
            // Removal candidates come only from the old manifest, must pass IsAppPath and must
            // still exist. Files the old manifest did not list are not removed here.
            if (installed != null)
                foreach (ManifestFile f in installed.Files)
                    if (!keep.Contains(f.Path) && Format.IsAppPath(f.Path) && File.Exists(Format.FullPath(f.Path)))
                        removals.Add(f.Path);
            Log.W(toDownload.Count + " fichier(s) à télécharger, " + removals.Count + " à supprimer.");

            // 1) Téléchargement intégral, vérifié, avant toute sauvegarde et hors du dossier de l'app.
            Directory.CreateDirectory(StagingDir);
            // The download band counts compressed sizes (ZSize), not file sizes.
            long totalZ = 0;
            foreach (ManifestFile f in toDownload) totalZ += f.ZSize;
            long doneZ = 0;
            string appBase = UpdateBase.TrimEnd('/') + "/app/";
            foreach (ManifestFile f in toDownload)
            {
                // Staged copies are named by hash, so identical content is fetched once. A
                // verified leftover from an earlier run counts as already downloaded.
                string staged = Path.Combine(StagingDir, f.Sha256);
                bool ok = false;
                // The staged file is checked against the unpacked size and hash, so it holds the
                // final content.
                try { ok = File.Exists(staged) && new FileInfo(staged).Length == f.Size && Files.Sha256(staged) == f.Sha256; }
                catch { ok = false; }
                if (!ok)
                {
                    int attempt = 0;
                    while (true)
                    {
                        // Progress before this attempt. It is restored on failure so a partial
                        // download is not counted twice.
                        long before = doneZ;
                        try
                        {
                            // The callback adds each chunk's byte count and maps the total onto
                            // 0.15–0.95. Example: 3.1 of 5.1 MB gives 0.15 + 0.80 × 0.61 ≈ 0.64.
                            // Ratio caps the fraction at 1.
                            Net.DownloadObject(appBase, staged, f, delegate (long b) { doneZ += b; form.SetStatus("Téléchargement de la mise à jour", DownloadLabel(doneZ, totalZ), 0.15 + 0.80 * Ratio(doneZ, totalZ)); });
                            break;
                        }
                        catch (Exception e)
                        {
                            doneZ = before;
                            // Three attempts in all, waiting 1.5 s and then 3 s between them. The
                            // third failure is hard and stops before the app folder is touched.
                            if (++attempt >= 3) throw new UpdateError("téléchargement impossible de " + f.Path + " (" + e.Message + ")", false);
                            Log.W("nouvel essai pour " + f.Path + " : " + e.Message);
                            Thread.Sleep(1500 * attempt);
                        }
                    }
                }
                else doneZ += f.ZSize;
                // Updates the label once per file, which also covers staged files that were
                // reused.
                form.SetStatus("Téléchargement de la mise à jour", DownloadLabel(doneZ, totalZ), 0.15 + 0.80 * Ratio(doneZ, totalZ));
            }

            // 2) Le téléchargement est complet : on touche alors au dossier de l'app et on sauvegarde avant remplacement.
            form.SetStatus("Installation", "Remplacement des fichiers modifiés…", 0.96);
            // Waits again, up to 15 s, because the app may have been reopened during the download.
            // An app still running is a hard error with nothing moved yet.
            if (!Procs.WaitAppExit(15000)) throw new UpdateError("l'app est encore ouverte", false);
            // The previous backup is dropped only now, after every download succeeded. From here
            // the backup belongs to this install.
            Files.TryDeleteDir(BackupDir);
            string backupFiles = Path.Combine(BackupDir, "files");
            Directory.CreateDirectory(backupFiles);
            // app.previous.json is what RollbackToPrevious writes back as app.json and reads for
            // the display version.
            if (installed != null)
                Files.WriteTextAtomic(Path.Combine(BackupDir, "app.previous.json"), Format.ToJson(installed));

            // ops grows as moves happen, so the catch below restores exactly the steps taken so
            // far.
            List<Op> ops = new List<Op>();
            try
            {
                foreach (ManifestFile f in toDownload)
                {
                    string target = Format.FullPath(f.Path);
                    Op op = new Op();
                    op.Path = f.Path;
                    if (File.Exists(target))
                    {
                        // The original is moved, not copied, to the same relative path under
                        // backup\files, with slashes turned into backslashes.
                        Files.Move(target, Path.Combine(backupFiles, f.Path.Replace('/', '\\')));
                        op.HadOriginal = true;
                    }
                    // Recorded before the new file is moved in, so a failure on the next move
                    // still brings the original back.
                    ops.Add(op);
                    string staged = Path.Combine(StagingDir, f.Sha256);
                    // Files with identical content share one staged copy: each one but the last
                    // moves a copy of it.
                    if (toDownload.FindLastIndex(delegate (ManifestFile o) { return o.Sha256 == f.Sha256; }) > toDownload.IndexOf(f))
                    {
                        // Example: a.dll and b.dll share one hash. For a.dll the last match is
                        // b.dll at a later index, so a .copie copy is made and moved while the
                        // staged file stays. b.dll, the last match, moves the staged file itself.
                        File.Copy(staged, staged + ".copie", true);
                        staged += ".copie";
                    }
                    Files.Move(staged, target);
                }
                // Deleted files are moved into the backup instead of erased, so Restore can put
                // them back. Each op is added after its move.
                foreach (string rel in removals)
                {
                    string target = Format.FullPath(rel);
                    Op op = new Op();
                    op.Path = rel;
                    op.IsDelete = true;
                    op.HadOriginal = true;
                    Files.Move(target, Path.Combine(backupFiles, rel.Replace('/', '\\')));
                    ops.Add(op);
                }
                // état permanent écrit seulement une fois tous les fichiers en place
                WriteJournal(ops);
                Files.WriteTextAtomic(AppStateFile, Format.ToJson(m));
                string prev = installed != null ? installed.Version : "";
                // previous is empty for an install that had no readable app.json.
                Files.WriteTextAtomic(PendingFile, "{\"version\":\"" + m.Version + "\",\"previous\":\"" + prev + "\",\"attempts\":0}");
            }
            catch (Exception e)
            {
                Log.W("échec pendant le remplacement — retour à la version installée : " + e.Message);
                // Undoes the in-memory ops in reverse, then rewrites the old app.json if there was
                // one, ignoring a failure of that write.
                Restore(ops);
                if (installed != null) try { Files.WriteTextAtomic(AppStateFile, Format.ToJson(installed)); } catch { }
                // Non-UpdateError exceptions become hard errors. The staging folder is kept, so a
                // retry can reuse the verified downloads.
                throw e is UpdateError ? e : new UpdateError(e.Message, false);
            }

            // Only after success is the uninstall entry's version updated, staging cleared and any
            // bad-version mark dropped.
            SetDisplayVersion(m.Version);
            Files.TryDeleteDir(StagingDir);
            try { if (File.Exists(BadFile)) File.Delete(BadFile); } catch { }
        }

        /// <summary>
        /// A fraction capped at 1. A zero total, such as when nothing needs downloading, counts as
        /// complete.
        /// </summary>
        static double Ratio(long a, long b) { return b > 0 ? Math.Min(1.0, (double)a / b) : 1.0; }

        static string DownloadLabel(long done, long total)
        {
            return Mb(done) + " / " + Mb(total) + " Mo";
        }

        /// <summary>
        /// Mebibytes with one decimal in French format. For example, 3250585 bytes gives 3,1.
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0.0", CultureInfo.GetCultureInfo("fr-FR")); }

        // ---------------------------------------------------------
        //  Journal de remplacement (permet un retour arrière fiable après coupure de courant)
        // ---------------------------------------------------------
        class Op
        {
            public string Path;           // chemin relatif dans l'app
            public bool HadOriginal;      // vrai si le fichier d'origine a été sauvegardé
            public bool IsDelete;         // vrai pour un fichier supprimé de l'app
        }

        /// <summary>
        /// Serializes each op as path, hadOriginal and isDelete in list order, and writes the
        /// result atomically into the backup folder.
        /// </summary>
        static void WriteJournal(List<Op> ops)
        {
            List<object> items = new List<object>();
            foreach (Op o in ops)
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["path"] = o.Path; d["hadOriginal"] = o.HadOriginal; d["isDelete"] = o.IsDelete;
                items.Add(d);
            }
            string json = new JavaScriptSerializer().Serialize(items);
            Files.WriteTextAtomic(Path.Combine(BackupDir, "journal.json"), json);
        }

        /// <summary>
        /// Returns null when the journal is missing or is not a JSON array. Entries without a path,
        /// or whose path fails SafeRelPath or IsAppPath, are dropped, and missing or non-boolean
        /// flags read as false.
        /// </summary>
        static List<Op> ReadJournal()
        {
            string txt = Files.ReadText(Path.Combine(BackupDir, "journal.json"));
            if (txt == null) return null;

            JavaScriptSerializer ser = new JavaScriptSerializer();
            object[] arr = ser.DeserializeObject(txt) as object[];
            if (arr == null) return null;

            List<Op> ops = new List<Op>();
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null || !d.ContainsKey("path")) continue;
                Op op = new Op();
                op.Path = Format.SafeRelPath(d["path"] as string);
                if (op.Path == null || !Format.IsAppPath(op.Path)) continue;
                op.HadOriginal = d.ContainsKey("hadOriginal") && d["hadOriginal"] is bool && (bool)d["hadOriginal"];
                op.IsDelete = d.ContainsKey("isDelete") && d["isDelete"] is bool && (bool)d["isDelete"];
                ops.Add(op);
            }
            return ops;
        }

        /// <summary>
        /// Undoes ops from last to first. Each op has its own try/catch, so one failure is logged
        /// and the rest still run.
        /// </summary>
        static void Restore(List<Op> ops)
        {
            string backupFiles = Path.Combine(BackupDir, "files");
            for (int i = ops.Count - 1; i >= 0; i--)
            {
                Op o = ops[i];
                try
                {
                    // For a deleted file nothing was put in its place, so only the saved original
                    // is moved back.
                    string target = Format.FullPath(o.Path);
                    // on retire ce qui a été posé par la mise à jour
                    if (!o.IsDelete && File.Exists(target)) File.Delete(target);
                    // puis on replace l'original s'il existait
                    if (o.HadOriginal)
                    {
                        string saved = Path.Combine(backupFiles, o.Path.Replace('/', '\\'));
                        // A missing backup copy is skipped silently.
                        if (File.Exists(saved)) Files.Move(saved, target);
                    }
                }
                catch (Exception ex) { Log.W("restauration incomplète de " + o.Path + " : " + ex.Message); }
            }
        }

        // ---------------------------------------------------------
        //  Vérification d'une mise à jour au démarrage : si l'app n'a pas confirmé son démarrage
        //  (marqueur pending toujours là au 3e passage), on la considère comme mauvaise et on revient en arrière.
        // ---------------------------------------------------------
        static void HandlePendingAtStart()
        {
            // Example: the install writes attempts 0. The next start raises it to 1 and the one
            // after to 2. The third start reaches 3 and rolls back, unless the marker was removed
            // in between.
            string txt = Files.ReadText(PendingFile);
            if (txt == null) return;                  // pas de mise à jour en attente
            Dictionary<string, object> o = null;
            try { o = Format.ParseObject(txt); } catch { }
            // An unreadable marker still counts: version is then null and attempts starts from 0.
            string verInstalled = o != null && o.ContainsKey("version") ? o["version"] as string : null;
            int attempts = 0;
            if (o != null && o.ContainsKey("attempts"))
                try { attempts = Convert.ToInt32(o["attempts"]); } catch { }
            attempts++;
            if (attempts >= 3)    // laisse le temps au démarrage initial de l'app
            {
                Log.W("la version " + verInstalled + " n'a pas confirmé son démarrage 3 fois — retour à la précédente.");
                RollbackToPrevious(verInstalled);
                return;
            }
            try
            {
                // The rewritten marker keeps only version and the new count.
                Files.WriteTextAtomic(PendingFile, "{\"version\":\"" + verInstalled + "\",\"attempts\":" + attempts + "}");
            }
            catch { }
        }

        /// <summary>
        /// Reads the journal from disk, because this may run in a later process than the install.
        /// With no journal, the marker is dropped so the counter can't fire again.
        /// </summary>
        static void RollbackToPrevious(string badVersion)
        {
            List<Op> ops = ReadJournal();
            if (ops == null)
            {
                Log.W("aucun journal — retour arrière impossible.");
                try { File.Delete(PendingFile); } catch { }
                return;
            }
            // s'il y a encore une app vivante (rare, ex. l'utilisateur l'a relancée entre-temps), on ne touche pas aux fichiers
            if (!Procs.WaitAppExit(10000)) { Log.W("app encore ouverte — retour arrière reporté."); return; }
            Restore(ops);
            // The previous state is written back as it was saved, and its parsed version also goes
            // to the uninstall entry.
            string prevTxt = Files.ReadText(Path.Combine(BackupDir, "app.previous.json"));
            if (prevTxt != null)
            {
                try
                {
                    Files.WriteTextAtomic(AppStateFile, prevTxt);
                    Manifest p = Format.ParseManifest(prevTxt, "app");
                    SetDisplayVersion(p.Version);
                }
                catch { }
            }
            // Marks the version as bad so CheckRemoteVersion skips it. A null version is written
            // as an empty string.
            try { Files.WriteTextAtomic(BadFile, "{\"badVersion\":\"" + (badVersion != null ? badVersion : "") + "\"}"); } catch { }
            try { File.Delete(PendingFile); } catch { }
            // The backup is deleted last, so a repeated rollback finds no journal.
            Files.TryDeleteDir(BackupDir);
        }

        // ---------------------------------------------------------
        //  Surveillance d'une mise à jour fraîche : pendant 30 s au plus, si l'app se ferme sans avoir
        //  confirmé son démarrage, retour arrière automatique puis relance.
        // ---------------------------------------------------------
        internal static void MonitorNewVersion(Process p, UpdateForm form)
        {
            // A null process, for example after a failed launch, leaves nothing to watch.
            if (p == null) return;
            Stopwatch t = Stopwatch.StartNew();
            // Polls every 500 ms for up to 30 s. The code treats the absence of pending.json at
            // any point as confirmation.
            while (t.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(500);
                if (!File.Exists(PendingFile)) return;       // déjà confirmée par l'app elle-même
                bool exited;
                // If the exit state can't be read, monitoring stops without a rollback.
                try { exited = p.HasExited; } catch { return; }
                if (!exited) continue;
                // A 1.5 s grace period after exit, to let the marker disappear or another instance
                // appear.
                Thread.Sleep(1500);                          // tolérance courte après sortie
                if (!File.Exists(PendingFile)) return;       // l'app s'est confirmée elle-même juste avant de sortir
                if (Procs.CountAppProcesses() > 0) return;   // une instance tourne encore
                // l'app s'est fermée sans confirmer → on revient en arrière automatiquement
                string txt = Files.ReadText(PendingFile);
                string ver = null;
                // The marker is read again for the version to mark as bad. A parse failure leaves
                // it null.
                try { Dictionary<string, object> o = Format.ParseObject(txt); ver = o["version"] as string; } catch { }
                Log.W("la nouvelle version s'est fermée sans démarrer — retour à la précédente.");
                // The hidden form is shown again so the rollback is visible.
                form.ShowSafe();
                form.SetStatus("Retour à la version précédente", "La nouvelle version n'a pas démarré correctement.", -1);
                RollbackToPrevious(ver);
                LaunchApp();
                // A short pause so the status stays on screen before UpdateFlow closes the window.
                Thread.Sleep(800);
                return;
            }
            // timeout 30 s : l'app tourne toujours, on suppose qu'elle va se confirmer elle-même
        }

        // ---------------------------------------------------------
        //  Lancement de l'app
        // ---------------------------------------------------------
        static Process LaunchApp()
        {
            try
            {
                // A missing executable is logged and returns null, which also makes
                // MonitorNewVersion return at once.
                if (!File.Exists(Ctx.AppExe))
                {
                    Log.W("app introuvable : " + Ctx.AppExe);
                    return null;
                }
                // Every launch from here passes --abp-from-updater, and quiet runs add
                // --abp-quiet-restart.
                ProcessStartInfo si = new ProcessStartInfo(Ctx.AppExe, Ctx.Quiet ? "--abp-from-updater --abp-quiet-restart" : "--abp-from-updater");
                // Shell execute, with the install folder as the working directory.
                si.UseShellExecute = true;
                si.WorkingDirectory = Ctx.InstDir;
                return Process.Start(si);
            }
            catch (Win32Exception w) { Log.W("lancement de l'app refusé (" + w.NativeErrorCode + " : " + w.Message + ")"); return null; }
            catch (Exception e) { Log.W("lancement de l'app impossible : " + e.Message); return null; }
        }

        /// <summary>
        /// Updates DisplayVersion on matching uninstall entries under both HKCU and HKLM. An entry
        /// matches by its display name, and also by install location when one is set, with trailing
        /// backslashes trimmed and case ignored.
        /// </summary>
        static void SetDisplayVersion(string version)
        {
            RegistryKey[] roots = new RegistryKey[] {
                Registry.CurrentUser, Registry.LocalMachine
            };
            foreach (RegistryKey root in roots)
            {
                try
                {
                    using (RegistryKey uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false))
                    {
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            try
                            {
                                // Each key is opened read-only to test it and reopened writable
                                // only when it matches. Any error on a key or a root is ignored,
                                // so the others are still tried.
                                using (RegistryKey k = uninstall.OpenSubKey(name, false))
                                {
                                    if (k == null) continue;
                                    if (k.GetValue("DisplayName") as string != "ABP Trigger APP") continue;
                                    string loc = k.GetValue("InstallLocation") as string;
                                    if (!string.IsNullOrEmpty(loc) && !string.Equals(loc.TrimEnd('\\'), Ctx.InstDir, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }
                                using (RegistryKey k = uninstall.OpenSubKey(name, true))
                                    if (k != null) k.SetValue("DisplayVersion", version);
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }
    }
}
