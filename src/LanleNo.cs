/*
 * Implements a self-updater that works out its paths from its own executable location. It
 * validates a JSON manifest against strict path, version, hash and size rules, and checks an ECDSA
 * P-256 signature against an embedded public key. It downloads gzipped objects named by their
 * SHA-256, then decompresses and checks them before they replace anything. It also moves files
 * with retries and waits for the application's processes to exit. Ctx.Init must run first, because
 * Log, Format.FullPath, Format.IsAppPath callers and Procs all read the paths it fills in. Every
 * UpdateError raised in this file is created with soft set to false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Principal;

namespace LanleNo
{
    // ---------------------------------------------------------
    // Context : chemins dérivés de la place de l'exécutable.
    // ---------------------------------------------------------
    internal static class Ctx
    {
        /// <summary>
        /// Written into every log line and the HTTP User-Agent, and shaped to pass Format.IsVersion
        /// so it can be compared with a manifest's minUpdaterVersion.
        /// </summary>
        public const string UpdaterVersion = "1.2.0";
        public const string AppExeName = "ABP Trigger APP.exe";
        public const string StateDirName = "abp-update";

        /// <summary>
        /// Filled once by Init and only read afterwards; until Init runs they are null and WaitPid
        /// is 0.
        /// </summary>
        public static string UpdaterExe;
        public static string UpdaterDir;
        public static string InstDir;
        public static string AppExe;
        public static string StateDir;
        public static bool Apply;    // --apply : mode installateur en ligne de commande
        public static bool Quiet;
        public static int WaitPid;

        public static void Init(string[] args)
        {
            // L'exe réel : dossier Updater\ d'une installation.
            UpdaterExe = Path.GetFullPath(Application.ExecutablePath);
            UpdaterDir = Path.GetDirectoryName(UpdaterExe);
            // The trailing backslash is trimmed so that FullPath can append exactly one separator
            // when it tests the prefix.
            InstDir = Path.GetDirectoryName(UpdaterDir).TrimEnd('\\');
            AppExe = Path.Combine(InstDir, AppExeName);
            StateDir = Path.Combine(InstDir, StateDirName);
            // Unknown arguments are ignored. A --wait-pid with no value after it is skipped, and a
            // value that is not a number leaves WaitPid at 0.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--apply") Apply = true;
                else if (a == "--quiet") Quiet = true;
                else if (a == "--wait-pid" && i + 1 < args.Length) { int.TryParse(args[++i], out WaitPid); }
            }
        }
    }

    // ---------------------------------------------------------
    static class Log
    {
        /// <summary>
        /// The lock only orders writers inside this process; every failure, including another
        /// process holding the file, is swallowed so logging never throws.
        /// </summary>
        static readonly object Lock = new object();
        public static void W(string msg)
        {
            try
            {
                lock (Lock)
                {
                    Directory.CreateDirectory(Ctx.StateDir);
                    string p = Path.Combine(Ctx.StateDir, "updater.log");
                    FileInfo fi = new FileInfo(p);
                    // Rotation keeps at most two files. Once the log passes 1 MiB it becomes
                    // updater.log.1, and any earlier .1 file is discarded.
                    if (fi.Exists && fi.Length > 1024 * 1024)
                    {
                        string old = p + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(p, old);
                    }
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Ctx.UpdaterVersion + "] " + msg + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Soft marks errors that can be treated as non-fatal: the update is postponed and the
    /// current app opens.
    /// </summary>
    class UpdateError : Exception
    {
        public bool Soft;
        public UpdateError(string message, bool soft) : base(message) { Soft = soft; }
    }

    class ManifestFile
    {
        /// <summary>
        /// Relative path with forward slashes, as returned by Format.SafeRelPath.
        /// </summary>
        public string Path;
        public long Size;
        /// <summary>
        /// Announced byte count of the gzip data fetched for this file; DownloadObject uses it only
        /// to bound that download.
        /// </summary>
        public long ZSize;
        public string Sha256;
        /// <summary>
        /// Number of object pieces whose bytes are concatenated, in order, to form the gzip stream;
        /// the parser keeps it between 1 and 64.
        /// </summary>
        public int Parts = 1;
    }

    class Manifest
    {
        public string Kind;   // app | updater
        public string Version;
        public string MinUpdaterVersion;
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    // ---------------------------------------------------------
    // JSON strict + normalisation des chemins (aucun chemin du
    // manifeste n'est utilisé tant qu'il n'a pas été validé ici).
    // ---------------------------------------------------------
    static class Format
    {
        /// <summary>
        /// One to four dot-separated groups of at most six digits, so each group fits in an int
        /// when CompareVersions parses it.
        /// </summary>
        static readonly Regex VersionRe = new Regex(@"^\d{1,6}(\.\d{1,6}){0,3}$");
        /// <summary>
        /// Lowercase only, which is what lets DownloadObject compare hashes with a plain ordinal
        /// equality against Net.Hex output.
        /// </summary>
        static readonly Regex ShaRe = new Regex(@"^[0-9a-f]{64}$");
        /// <summary>
        /// Backslash is not in this set on purpose of normalisation: SafeRelPath turns it into a
        /// slash, while a colon here rejects drive-letter forms such as C:x.
        /// </summary>
        static readonly Regex BadChars = new Regex(@"[\x00-\x1f<>:""|?*]");
        /// <summary>
        /// The whole segment must match, optionally followed by an extension, so com1.txt is
        /// refused but console is allowed.
        /// </summary>
        static readonly Regex Reserved = new Regex(@"^(con|prn|aux|nul|com\d|lpt\d)(\..*)?$", RegexOptions.IgnoreCase);

        public static bool IsVersion(string v) { return v != null && VersionRe.IsMatch(v); }

        /// <summary>
        /// Groups are compared numerically, and a missing group counts as 0. So 1.2 equals 1.2.0,
        /// 1.10 is greater than 1.9, and a null version is treated as 0.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] x = (a ?? "0").Split('.'), y = (b ?? "0").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int xi = 0, yi = 0;
                if (i < x.Length) int.TryParse(x[i], out xi);
                if (i < y.Length) int.TryParse(y[i], out yi);
                if (xi > yi) return 1;
                if (xi < yi) return -1;
            }
            return 0;
        }

        // Chemin relatif POSIX -> chemin relatif Windows validé, ou null.
        public static string SafeRelPath(string p)
        {
            // Runs before any use of a manifest path. It returns null rather than throwing, so the
            // caller chooses the error.
            if (string.IsNullOrEmpty(p) || p.Length > 400) return null;
            if (BadChars.IsMatch(p)) return null;
            string norm = p.Replace('\\', '/');
            if (norm.StartsWith("/")) return null;
            string[] segs = norm.Split('/');
            foreach (string s in segs)
            {
                // An empty segment catches a leading slash after normalisation, doubled slashes
                // and a trailing slash. For example, dir/ and a//b both return null, as does
                // a/../b.
                if (s.Length == 0 || s == "." || s == "..") return null;
                // Windows drops trailing dots and spaces from names, so such a segment could name
                // a different file than the one validated.
                if (s.EndsWith(".") || s.EndsWith(" ")) return null;
                if (Reserved.IsMatch(s)) return null;
            }
            // Rejoining with slashes means bin\x.dll and bin/x.dll normalise to the same
            // bin/x.dll, which the duplicate check in ParseManifest depends on.
            return string.Join("/", segs);
        }

        // Chemin absolu d'un fichier du manifeste, toujours sous l'installation.
        public static string FullPath(string rel)
        {
            string full = Path.GetFullPath(Path.Combine(Ctx.InstDir, rel.Replace('/', '\\')));
            // GetFullPath resolves any remaining ".." or rooted segment. The trailing separator
            // makes a sibling folder such as "<InstDir>2" fail the prefix test. The comparison
            // ignores case because Windows paths are case-insensitive.
            if (!full.StartsWith(Ctx.InstDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UpdateError("chemin hors du dossier d'installation : " + rel, false);
            return full;
        }

        // Fichier de l'app : tout ce qui n'est pas sous updater/ ni abp-update/.
        public static bool IsAppPath(string rel)
        {
            // The test ignores case, so Updater/x and UPDATER/x are both treated as outside the
            // app.
            string l = rel.ToLowerInvariant();
            return !l.StartsWith("updater/") && !l.StartsWith("abp-update/");
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            // A value that is present but not a string also gives null.
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            return v as string;
        }
        /// <summary>
        /// Only numeric JSON values are accepted; a string such as "1" falls back to def.
        /// </summary>
        static long Num(Dictionary<string, object> d, string key, long def)
        {
            object v; if (d == null || !d.TryGetValue(key, out v) || v == null) return def;
            try { if (v is int || v is long || v is decimal || v is double) return Convert.ToInt64(v); } catch { }
            return def;
        }

        public static Dictionary<string, object> ParseObject(string json)
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;
            // A JSON array or scalar at the top level gives null here rather than an exception.
            return s.DeserializeObject(json) as Dictionary<string, object>;
        }

        /// <summary>
        /// Validation is all-or-nothing. The first bad field or entry throws, so a partly valid
        /// manifest never produces a Manifest object.
        /// </summary>
        public static Manifest ParseManifest(string json, string kind)
        {
            Dictionary<string, object> root;
            try { root = ParseObject(json); }
            catch (Exception e) { throw new UpdateError("manifeste illisible (" + e.Message + ")", false); }
            if (root == null) throw new UpdateError("manifeste vide", false);
            // Format must be the number 1, and kind must equal the requested kind exactly,
            // including case.
            if (Num(root, "format", -1) != 1) throw new UpdateError("format de manifeste inconnu", false);
            if (Str(root, "kind") != kind) throw new UpdateError("mauvais type de manifeste", false);

            Manifest m = new Manifest();
            m.Kind = kind;
            m.Version = Str(root, "version");
            if (!IsVersion(m.Version)) throw new UpdateError("version du manifeste invalide", false);
            m.MinUpdaterVersion = Str(root, "minUpdaterVersion");
            if (m.MinUpdaterVersion != null && !IsVersion(m.MinUpdaterVersion))
                throw new UpdateError("minUpdaterVersion invalide", false);

            object rawFiles;
            root.TryGetValue("files", out rawFiles);
            object[] arr = rawFiles as object[];
            // Between 1 and 5000 entries are required. An entry that is not an object reads as
            // having no path and fails the path check below.
            if (arr == null || arr.Length == 0 || arr.Length > 5000)
                throw new UpdateError("liste de fichiers invalide", false);

            // Duplicates are detected after normalisation and without regard to case, so A/b.dll
            // and a\B.dll collide.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in arr)
            {
                Dictionary<string, object> fo = o as Dictionary<string, object>;
                string rel = SafeRelPath(Str(fo, "path"));
                if (rel == null) throw new UpdateError("chemin refusé dans le manifeste", false);
                if (!seen.Add(rel)) throw new UpdateError("fichier en double : " + rel, false);
                string sha = Str(fo, "sha256");
                if (sha == null || !ShaRe.IsMatch(sha)) throw new UpdateError("empreinte invalide : " + rel, false);
                long size = Num(fo, "size", -1);
                // Size must be between 0 and 1 GiB; DownloadObject checks the decompressed output
                // against this value byte for byte.
                if (size < 0 || size > 1024L * 1024 * 1024) throw new UpdateError("taille invalide : " + rel, false);
                // A missing zsize defaults to size, and a negative one is replaced by size when
                // stored below.
                long zsize = Num(fo, "zsize", size);
                long parts = Num(fo, "parts", 1);
                if (parts < 1 || parts > 64) throw new UpdateError("nombre de morceaux invalide : " + rel, false);
                // Each kind may only touch its own area: app manifests must stay outside updater/
                // and abp-update/, while updater manifests must stay inside updater/.
                if (kind == "app" && !IsAppPath(rel)) throw new UpdateError("le manifeste de l'app vise " + rel, false);
                if (kind == "updater" && !rel.ToLowerInvariant().StartsWith("updater/"))
                    throw new UpdateError("le manifeste de l'Updater vise " + rel, false);
                ManifestFile mf = new ManifestFile();
                mf.Path = rel; mf.Size = size; mf.ZSize = zsize < 0 ? size : zsize;
                mf.Sha256 = sha; mf.Parts = (int)parts;
                m.Files.Add(mf);
            }
            return m;
        }

        // Sérialisation déterministe.
        public static string ToJson(Manifest m)
        {
            // Writes only format, kind, version and each file's path, size and sha256, with keys
            // in fixed insertion order and files in list order.
            List<object> files = new List<object>();
            foreach (ManifestFile mf in m.Files)
            {
                Dictionary<string, object> fo = new Dictionary<string, object>();
                fo["path"] = mf.Path;
                fo["size"] = mf.Size;
                fo["sha256"] = mf.Sha256;
                files.Add(fo);
            }
            Dictionary<string, object> root = new Dictionary<string, object>();
            root["format"] = 1;
            root["kind"] = m.Kind;
            root["version"] = m.Version;
            root["files"] = files;
            JavaScriptSerializer s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;
            return s.Serialize(root);
        }

        /// <summary>
        /// The path is built from the hash alone. For a hash starting with ab and parts 1, it gives
        /// objects/ab/&lt;hash&gt;.bin. With parts 3 it gives .p0.bin, .p1.bin and .p2.bin, which
        /// must be fetched in that order.
        /// </summary>
        public static List<string> ObjectRelPaths(string sha, int parts)
        {
            List<string> rels = new List<string>();
            string baseRel = "objects/" + sha.Substring(0, 2) + "/" + sha;
            if (parts <= 1) { rels.Add(baseRel + ".bin"); return rels; }
            for (int i = 0; i < parts; i++) rels.Add(baseRel + ".p" + i + ".bin");
            return rels;
        }
    }

    // ---------------------------------------------------------
    // ECDSA P-256 : clé publique compilée ici ; le manifeste est
    // signé (raw 64 octets, base64) par la clé privée de
    // l'éditeur.
    // ---------------------------------------------------------
    static class Sig
    {
        const int BCRYPT_ECDSA_PUBLIC_P256_MAGIC = 0x31534345; // "ECS1" little-endian

        /// <summary>
        /// Converts URL-safe base64 to the standard alphabet and restores the padding; the embedded
        /// key uses this form, while signatures use standard base64.
        /// </summary>
        static byte[] B64Url(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            while (t.Length % 4 != 0) t += "=";
            return Convert.FromBase64String(t);
        }

        static ECDsaCng Key()
        {
            byte[] x = B64Url("i5K_x9pA8Dr5l4xS1P4zG-VHeujgVtbsL45eH15Pweo");
            byte[] y = B64Url("vbXa62lfkp0yd088wezb5kV0h9THJ8OkAHdxSkYVWLE");
            if (x.Length != 32 || y.Length != 32) throw new UpdateError("clé publique invalide", false);
            // Builds the 72-byte public blob: the 4-byte magic, the 4-byte key length 32, then X
            // at offset 8 and Y at offset 40.
            byte[] blob = new byte[72];
            BitConverter.GetBytes(BCRYPT_ECDSA_PUBLIC_P256_MAGIC).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            x.CopyTo(blob, 8);
            y.CopyTo(blob, 40);
            CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob);
            ECDsaCng ec = new ECDsaCng(k);
            // Makes VerifyData hash the data with SHA-256 before checking the signature.
            ec.HashAlgorithm = CngAlgorithm.Sha256;
            return ec;
        }

        /// <summary>
        /// Returns false on any problem, including bad base64, a wrong length or a key import
        /// failure, so callers only need to check the boolean.
        /// </summary>
        public static bool Verify(byte[] data, string sigB64)
        {
            try
            {
                byte[] sig = Convert.FromBase64String((sigB64 ?? "").Trim());
                // A raw P-256 signature is two 32-byte halves; any other length, DER encoding
                // included, is refused before key import.
                if (sig.Length != 64) return false;
                using (ECDsaCng ec = Key()) return ec.VerifyData(data, sig);
            }
            catch { return false; }
        }

        // Auto-test : échoue si la clé embarquée est invalide.
        public static void SelfTest()
        {
            // Throws if the embedded coordinates are not 32 bytes or do not import, so the key is
            // checked before any download happens.
            using (ECDsaCng ec = Key()) { /* import seul suffit */ }
        }
    }

    // ---------------------------------------------------------
    static class Net
    {
        public static void Init()
        {
            // Repli sur Tls12 si Tls13 est refusé.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        }

        static HttpWebRequest Req(string url, int timeoutMs)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "LanleNo/" + Ctx.UpdaterVersion;
            // Timeout bounds reaching a response, and ReadWriteTimeout bounds each read from the
            // body.
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = 30000;
            r.AllowAutoRedirect = true;
            r.MaximumAutomaticRedirections = 3;
            r.AutomaticDecompression = DecompressionMethods.None; // les objets sont déjà gzippés
            r.Headers["Accept-Encoding"] = "identity";
            r.Headers["Cache-Control"] = "no-cache";
            r.Headers["Pragma"] = "no-cache";
            return r;
        }

        /// <summary>
        /// Appends a changing ticks value so caches cannot serve a stale copy. For example,
        /// a.json?x=1 becomes a.json?x=1&amp;t=&lt;ticks&gt;.
        /// </summary>
        static string Bust(string url)
        {
            return url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// The response is buffered in memory and the call throws once the total exceeds maxBytes,
        /// so at most one 64 KiB read passes the limit.
        /// </summary>
        public static byte[] GetBytes(string url, int timeoutMs, int maxBytes)
        {
            HttpWebRequest r = Req(Bust(url), timeoutMs);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > maxBytes) throw new UpdateError("réponse trop volumineuse : " + url, false);
                }
                return ms.ToArray();
            }
        }

        // Télécharge UN objet (1 ou plusieurs morceaux) dans un fichier .gz,
        // le décompresse en .part, vérifie taille + sha256, puis le
        // renomme vers dest.
        public static void DownloadObject(string baseUrl, string dest, ManifestFile f, Action<long> onBytes)
        {
            // Leftovers from an earlier run are removed first, because the download below creates
            // fresh files under the same names.
            string gz = dest + ".gz";
            string part = dest + ".part";
            try { if (File.Exists(gz)) File.Delete(gz); } catch { }
            try { if (File.Exists(part)) File.Delete(part); } catch { }

            // For example, ZSize 10 MiB gives a cap of 21 MiB on the concatenated gzip data;
            // object URLs carry no cache-busting parameter.
            long cap = f.ZSize * 2 + 1024 * 1024; // garde-fou : objet plus gros qu'annoncé
            try
            {
                using (FileStream fgz = new FileStream(gz, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[256 * 1024];
                    foreach (string rel in Format.ObjectRelPaths(f.Sha256, f.Parts))
                    {
                        HttpWebRequest r = Req(baseUrl + rel, 20000);
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        using (Stream s = resp.GetResponseStream())
                        {
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                fgz.Write(buf, 0, n);
                                // The progress callback receives compressed byte counts, one call
                                // per read.
                                if (onBytes != null) onBytes(n);
                                if (fgz.Length > cap) throw new UpdateError("objet plus gros qu'annoncé : " + f.Path, false);
                            }
                        }
                    }
                }
                // Décompression + empreinte en une passe.
                using (FileStream fin = new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (GZipStream unzip = new GZipStream(fin, CompressionMode.Decompress))
                using (FileStream fout = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                using (SHA256 sh = SHA256.Create())
                {
                    byte[] buf = new byte[256 * 1024];
                    long total = 0;
                    int n;
                    while ((n = unzip.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += n;
                        // Checking inside the loop stops decompression as soon as the output
                        // passes the announced size, so a small object cannot fill the disk.
                        if (total > f.Size) throw new UpdateError("fichier plus gros qu'annoncé : " + f.Path, false);
                        sh.TransformBlock(buf, 0, n, null, 0);
                        fout.Write(buf, 0, n);
                    }
                    // The hash is finalised only after all data has been read; the equality check
                    // then catches short output, and the hash check catches wrong content.
                    sh.TransformFinalBlock(new byte[0], 0, 0);
                    if (total != f.Size) throw new UpdateError("fichier tronqué : " + f.Path, false);
                    if (Hex(sh.Hash) != f.Sha256) throw new UpdateError("empreinte incorrecte : " + f.Path, false);
                }
            }
            catch
            {
                // On any failure the partial output is removed and the original exception is
                // rethrown, leaving dest untouched.
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                throw;
            }
            finally
            {
                // The compressed file is always deleted, whether the download succeeded or failed.
                try { if (File.Exists(gz)) File.Delete(gz); } catch { }
            }
            // Dest is replaced only after size and hash have both matched.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }

    // ---------------------------------------------------------
    // I/O avec retries : l'antivirus ou l'indexeur Windows
    // peuvent tenir un fichier ouvert.
    // ---------------------------------------------------------
    static class Files
    {
        /// <summary>
        /// The permissive sharing flags let it hash a file that another process holds open for
        /// writing or deletion.
        /// </summary>
        public static string Sha256(string file)
        {
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (SHA256 sh = SHA256.Create())
                return Net.Hex(sh.ComputeHash(fs));
        }

        public static void Move(string from, string to)
        {
            Exception last = null;
            // Twelve attempts with 250 ms pauses, so a locked file gets about three seconds before
            // the move fails with the last error message.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    if (File.Exists(to)) File.Delete(to);
                    File.Move(from, to);
                    return;
                }
                catch (Exception e) { last = e; Thread.Sleep(250); }
            }
            throw new UpdateError("impossible de déplacer " + Path.GetFileName(from) + " (" + (last != null ? last.Message : "?") + ")", false);
        }

        public static void TryDeleteDir(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        public static string ReadText(string file)
        {
            try { return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : null; }
            catch { return null; }
        }

        /// <summary>
        /// The full text reaches disk under .tmp before the target is replaced. The text is written
        /// as UTF-8 without a byte order mark.
        /// </summary>
        public static void WriteTextAtomic(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
    }

    // ---------------------------------------------------------
    static class Procs
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool GetExitCodeProcess(IntPtr h, out uint code);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint STILL_ACTIVE = 259;

        /// <summary>
        /// Returns null when the process cannot be opened with limited query rights or its path
        /// cannot be read.
        /// </summary>
        static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // The size is passed in as the buffer capacity in characters, and the call
                // overwrites it with the length written.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// A process that cannot be opened, because it has gone or access is denied, counts as not
        /// alive.
        /// </summary>
        public static bool IsAlive(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                uint code;
                return GetExitCodeProcess(h, out code) && code == STILL_ACTIVE;
            }
            finally { CloseHandle(h); }
        }

        // Nombre de processus de l'app dont l'image est dans le dossier
        // d'installation (ou dont l'image n'a pas pu être lue).
        public static int CountAppProcesses()
        {
            // Matches by executable name without extension, then keeps processes whose image is
            // AppExe. A process whose image cannot be read, or that throws, is also counted, so
            // copies elsewhere are ignored and unknown ones are not.
            int n = 0;
            Process[] ps;
            string appName = Path.GetFileNameWithoutExtension(Ctx.AppExeName);
            // If listing processes fails, the count is 0, which WaitAppExit reads as meaning the
            // app has exited.
            try { ps = Process.GetProcessesByName(appName); }
            catch { return 0; }
            foreach (Process p in ps)
            {
                try
                {
                    string img = ImagePath(p.Id);
                    if (img == null || string.Equals(Path.GetFullPath(img), Ctx.AppExe, StringComparison.OrdinalIgnoreCase)) n++;
                }
                catch { n++; }
                finally { p.Dispose(); }
            }
            return n;
        }

        /// <summary>
        /// Polls every 300 ms and checks once more at the deadline; it returns true only when no
        /// matching process remains.
        /// </summary>
        public static bool WaitAppExit(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (CountAppProcesses() == 0) return true;
                Thread.Sleep(300);
            }
            return CountAppProcesses() == 0;
        }

        /// <summary>
        /// Returns either when the process is gone or when the timeout passes, without reporting
        /// which; callers that need to know must check IsAlive themselves.
        /// </summary>
        public static void WaitPid(int pid, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs && IsAlive(pid)) Thread.Sleep(200);
        }
    }
}
