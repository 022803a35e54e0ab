/*
 * Downloads, checks and installs game file updates described by a signed manifest. Fetch reads the
 * manifest over HTTPS, Decode verifies its RSA signature before parsing, and Validate checks
 * versions, sizes, hashes and paths. Apply hashes local files to plan which ones differ, downloads
 * those into a pending folder, then copies each into place under a file lock, backing up originals
 * and rewriting a journal first so Recover can undo a partial install. Every path from a manifest
 * or journal is resolved through SafePath against the game root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EltaBex {
    /// <summary>
    /// Path is slash-separated and relative to the game root; sha256 must be 64 hex digits and is
    /// compared case-insensitively; preserve keeps an existing local file even if it differs, but a
    /// missing one is still installed.
    /// </summary>
    public class ReleaseFile { public string path; public long size; public string sha256; public bool preserve; }
    /// <summary>
    /// Apply only processes files; the launcher entry is checked by Validate and not installed
    /// here.
    /// </summary>
    public class Release {
        public int schema = 1; public string version; public string publishedUtc; public string notes;
        public List<ReleaseFile> files = new List<ReleaseFile>(); public ReleaseFile launcher;
    }
    /// <summary>
    /// Payload is Base64 of the UTF-8 release JSON, and signature is Base64 of an RSA SHA-256
    /// signature over those decoded bytes.
    /// </summary>
    public class Envelope { public string payload; public string signature; }
    public class Change { public string path; public bool hadOriginal; }
    /// <summary>
    /// Changes are kept in install order; hadOriginal false means the file was new, so undoing it
    /// deletes the file instead of restoring a backup.
    /// </summary>
    public class Journal { public string backup; public List<Change> changes = new List<Change>(); }
    public class LocalState { public string version; public string installedUtc; }
    public static class Codec {
        // ELTABEX_UPDATES_KEY points the launcher at another update server's signing key.
        public static string PublicKey { get { return Environment.GetEnvironmentVariable("ELTABEX_UPDATES_KEY") ?? "<RSAKeyValue><Modulus>zxIOOmChKMFtDnt4zztWEr6huJRQPQ6aaQTFph16fe4tBCMw/xqWeCGJsu9zVDegK1QaXPH3j1D8dWyjjQK8FVnCYT3pcCGJXz5X0T/zloqylNirsjSUVowGI4yopnEC+KzK2MUnkKXIBlikNlJ0Z4ZkK/qGjQUXvbmqPY0fK39TtTLWylgf8rtvtHjao4P58qQn0vDdurxy5Ac3RdlbQhJOl1nnaarzrYhK/rBhuIsRcbTPMVLfegRqoPCWx9TyU38JynORlZTXMHXGJqZrs11+hhVF5nm3tESapz9brkKZp856fjlX8CcH38NrGvHaTa4+3xVIrK8e6xSALruK7+ri3l89MqhfC1FiVnd5bDsIRZE45kbeNmFfqtvIQirLTDn1Iv2HDKCQzBUAqE01Uwyi3kZ+xkOvWNDJ5LKWqaqf/edGanfY7MAgGw1HrBqCCba4Ak0MdxvzHujU/tASFOTkb4NFZLqyepEMax3IgyhSoJdAXd2TYV9yCOc9Gpfd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"; } }
        /// <summary>
        /// The 8 MiB JSON limit matches the download cap in Fetch.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
        /// <summary>
        /// Returns lowercase hex with dashes removed, so a SHA-256 digest gives 64 characters.
        /// </summary>
        public static string Hash(string p) { using (var s = File.OpenRead(p))
            using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); } }
        /// <summary>
        /// Produces the signature format Decode verifies; PersistKeyInCsp false stops the imported
        /// key from being kept in a key container.
        /// </summary>
        public static byte[] Sign(byte[] payload, string xml) { using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml); return rsa.SignData(payload, "SHA256"); } }
        /// <summary>
        /// The signature is verified over the raw payload bytes before any Release is deserialized,
        /// so unsigned content is never parsed; bad Base64 throws FormatException.
        /// </summary>
        public static Release Decode(string text, string publicKey) {
            var env = Json.Deserialize<Envelope>(text); if (env == null || env.payload == null || env.signature == null) throw new InvalidDataException("Manifiesto incompleto.");
            var payload = Convert.FromBase64String(env.payload); var signature = Convert.FromBase64String(env.signature);
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload, "SHA256", signature)) throw new InvalidDataException("La firma del parche no es válida. No se instalará.");
            }
            var m = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload)); Validate(m); return m;
        }
        public static void Validate(Release m) {
            // Version.TryParse needs at least major.minor, so "1.14" passes and "1" fails; a
            // release must list between 1 and 10000 files.
            Version v; if (m == null || m.schema != 1 || !Version.TryParse(m.version, out v) || m.files == null || m.files.Count == 0 || m.files.Count > 10000) throw new InvalidDataException("Versión o manifiesto no compatible.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in m.files) {
                if (f == null) throw new InvalidDataException("Archivo nulo.");
                // Called only for its syntax checks against a neutral root; the result is
                // discarded and real paths are resolved against Root in Apply.
                SafePath(Path.GetTempPath(), f.path);
                // Names are compared case-insensitively, so "Data/a.mpq" and "data/A.mpq" count as
                // duplicates; 8589934592 is 8 GiB, the largest allowed file.
                if (!names.Add(f.path) || f.size < 0 || f.size > 8589934592L || f.sha256 == null || f.sha256.Length != 64 || f.sha256.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Entrada inválida: " + f.path);
                // The ".eltabex" prefix covers both the .eltabex-update work folder and the
                // .eltabex-version.json state file.
                if (f.path.StartsWith(".eltabex", StringComparison.OrdinalIgnoreCase) || f.path.StartsWith("save/", StringComparison.OrdinalIgnoreCase) || f.path.EndsWith(".d2s", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El parche intenta modificar guardados o datos internos.");
            }
            if (names.Contains("EltaBexLauncher.exe") || names.Contains("EltaBexInstaller.exe")) throw new InvalidDataException("El launcher se actualiza por separado del juego.");
            // The launcher path must match exactly, case included, and its size must be 1 byte to
            // 50 MiB (52428800).
            if (m.launcher != null) { if (m.launcher.path != "EltaBexLauncher.exe" || m.launcher.size <= 0 || m.launcher.size > 52428800L || m.launcher.sha256 == null || m.launcher.sha256.Length != 64 || m.launcher.sha256.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Datos del launcher invalidos."); }
            if (!names.Contains("Game.exe")) throw new InvalidDataException("El manifiesto no contiene Game.exe.");
        }
        public static string SafePath(string root, string relative) {
            // Colons rule out drive letters and alternate data streams; backslashes are refused so
            // only "/" acts as a separator.
            if (string.IsNullOrWhiteSpace(relative) || relative.Length > 180 || relative.Contains("\\") || relative.StartsWith("/") || relative.Contains(":") || relative.Contains("%")) throw new InvalidDataException("Ruta no permitida: " + relative);
            foreach (var part in relative.Split('/')) {
                // An empty part catches "a//b" and trailing slashes; a trailing dot or space is
                // refused because Windows trims it, so "game.exe." would alias "game.exe".
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Ruta no permitida: " + relative);
                // Only the text before the first dot is checked, so "con.txt" and "NUL.dat" are
                // rejected while "COM10" is allowed.
                var n = part.Split('.')[0].ToUpperInvariant(); if (n == "CON" || n == "PRN" || n == "AUX" || n == "NUL" || n == "COM1" || n == "COM2" || n == "COM3" || n == "COM4" || n == "COM5" || n == "COM6" || n == "COM7" || n == "COM8" || n == "COM9" || n == "LPT1" || n == "LPT2" || n == "LPT3" || n == "LPT4" || n == "LPT5" || n == "LPT6" || n == "LPT7" || n == "LPT8" || n == "LPT9") throw new InvalidDataException("Nombre reservado.");
            }
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so a root of C:\Game does not accept C:\Games\x as inside
            // it.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ruta fuera del juego.");
            // Reject link components that already exist; this also catches a junction on the target parent chain.
            for (var p = full; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) { if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("No se permiten enlaces en el destino: " + p); }
            return full;
        }
        public static void AtomicText(string path, string text) {
            // Text goes to path+".tmp" and is flushed to disk before being swapped in, so readers
            // see the old or the new content, never a partial write; Move is used when the target
            // does not yet exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); var tmp = path + ".tmp"; using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { var b = Encoding.UTF8.GetBytes(text); f.Write(b, 0, b.Length); f.Flush(true); }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }
    public class UpdateEngine {
        /// <summary>
        /// Progress gets a message and a percentage from 0 to 100; LastManifestText holds the raw
        /// signed envelope from the last successful Fetch.
        /// </summary>
        public readonly string Root; public Action<string, int> Progress = delegate { }; public CancellationToken Token; public string LastManifestText;
        // ELTABEX_UPDATES_URL points the launcher at another update server.
        public static string BaseUrl { get { return Environment.GetEnvironmentVariable("ELTABEX_UPDATES_URL") ?? "https://launcher-updates.example/updates/"; } }
        public UpdateEngine(string root) { Root = Path.GetFullPath(root); }
        public static bool IsGameRunning() { return Process.GetProcessesByName("Game").Length > 0 || Process.GetProcessesByName("Diablo II").Length > 0; }
        public static void CheckGameClosed() { if (IsGameRunning()) throw new InvalidOperationException("Cierra Diablo II antes de instalar, reparar o actualizar."); }
        /// <summary>
        /// Only HTTPS to the host and port of BaseUrl is allowed. The TLS setting applies to the
        /// whole process.
        /// </summary>
        static HttpWebResponse Get(Uri url) { var server = new Uri(BaseUrl); if (url.Scheme != "https" || url.Host != server.Host || url.Port != server.Port) throw new InvalidDataException("Servidor de descarga no permitido."); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With redirects off, a 3xx reply comes back as a response and is rejected by the
            // 200-only status check instead of being followed to another host.
            var req = (HttpWebRequest)WebRequest.Create(url); req.AllowAutoRedirect = false; req.Timeout = 30000; req.ReadWriteTimeout = 60000; req.UserAgent = "EltaBexLauncher/0.2.0"; var r = (HttpWebResponse)req.GetResponse(); if (r.StatusCode != HttpStatusCode.OK) { r.Close(); throw new IOException("Respuesta inesperada del servidor."); } return r; }
        /// <summary>
        /// Each segment is escaped on its own so slashes stay separators, e.g. "data/my file.mpq"
        /// becomes "data/my%20file.mpq".
        /// </summary>
        public static Uri FileUrl(string relative) { return new Uri(BaseUrl + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString).ToArray())); }
        public Release Fetch() {
            Progress("Consultando actualizaciones...", 0);
            // The ticks value changes the URL on every call so intermediate caches cannot serve an
            // older manifest.
            var url = new Uri(BaseUrl + "manifest.json?time=" + DateTime.UtcNow.Ticks);
            using (var r = Get(url)) using (var stream = r.GetResponseStream()) using (var ms = new MemoryStream()) {
                // The size cap is checked before each write, so an oversized body fails after at
                // most one extra 16 KiB chunk.
                var b = new byte[16384]; int n; while ((n = stream.Read(b, 0, b.Length)) > 0) { Token.ThrowIfCancellationRequested(); if (ms.Length + n > 8 * 1024 * 1024) throw new InvalidDataException("Manifiesto demasiado grande."); ms.Write(b, 0, n); }
                // LastManifestText is only set once the signature and validation have passed.
                var text = Encoding.UTF8.GetString(ms.ToArray()); var release = Codec.Decode(text, Codec.PublicKey); LastManifestText = text; return release;
            }
        }
        /// <summary>
        /// The length check runs first so files of the wrong size are not hashed.
        /// </summary>
        public static bool Matches(string dest, ReleaseFile f) { return File.Exists(dest) && new FileInfo(dest).Length == f.size && string.Equals(Codec.Hash(dest), f.sha256, StringComparison.OrdinalIgnoreCase); }
        public void Download(Release m, ReleaseFile f, string dest, Action<long> report) {
            // Files are fetched from releases/<version>/<path> under BaseUrl.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)); var url = FileUrl("releases/" + m.version + "/" + f.path);
            using (var r = Get(url)) using (var stream = r.GetResponseStream()) using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[131072]; long total = 0; int n;
                // Bytes beyond the declared size abort mid-stream; short downloads are caught by
                // Matches afterwards; report receives each chunk's byte count, not a running
                // total.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { Token.ThrowIfCancellationRequested(); total += n; if (total > f.size) throw new InvalidDataException("Tamaño inesperado: " + f.path); output.Write(buffer, 0, n); report(n); }
                output.Flush(true);
            }
            if (!Matches(dest, f)) throw new InvalidDataException("La descarga está incompleta o dañada: " + f.path + ". Reintenta la actualización.");
        }
        /// <summary>
        /// Undoes changes newest first, restoring backups for files that existed and deleting files
        /// that were added; the journal is deleted only after every step succeeds, so a failure
        /// leaves it for the next attempt.
        /// </summary>
        public void Recover() {
            var jpath = Codec.SafePath(Root, ".eltabex-update/transaction.json"); if (!File.Exists(jpath)) return;
            var j = Codec.Json.Deserialize<Journal>(File.ReadAllText(jpath)); if (j == null || j.changes == null || j.backup == null || !j.backup.StartsWith(".eltabex-update/backups/", StringComparison.Ordinal)) throw new InvalidDataException("Registro de recuperación inválido.");
            for (int i = j.changes.Count - 1; i >= 0; i--) { var c = j.changes[i]; var target = Codec.SafePath(Root, c.path); var backup = Codec.SafePath(Root, j.backup + "/" + c.path); if (c.hadOriginal) { if (!File.Exists(backup)) throw new IOException("Falta respaldo para recuperar " + c.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(backup, target, true); } else if (File.Exists(target)) File.Delete(target); }
            File.Delete(jpath);
        }
        /// <summary>
        /// Order matters: validate, take the lock, recover any earlier partial install, refuse
        /// downgrades, plan, check space, download, re-check the game, then install under the
        /// journal; fetch must write a file that Matches the entry, which Download does.
        /// </summary>
        public void Apply(Release m, Action<Release, ReleaseFile, string, Action<long>> fetch) {
            Codec.Validate(m); Directory.CreateDirectory(Root); Codec.SafePath(Root, ".eltabex-update/lock"); CheckGameClosed();
            // FileShare.None makes a second Apply in another process fail to open the lock while
            // this one holds it, until the using block ends.
            var workRoot = Path.Combine(Root, ".eltabex-update"); Directory.CreateDirectory(workRoot); using (var lockFile = new FileStream(Path.Combine(workRoot, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            Recover(); var plan = new List<ReleaseFile>(); int planned = 0; Version installed; Version offered;
            // InstalledVersion returns "Sin verificar" when no state exists, which does not parse,
            // so a first install skips the downgrade check.
            if (Version.TryParse(InstalledVersion(), out installed) && Version.TryParse(m.version, out offered) && offered < installed) throw new InvalidDataException("El servidor ofrece una versión anterior a la instalada. No se aplicará automáticamente.");
            // Verification fills 0 to 15 percent of progress.
            foreach (var f in m.files) { Token.ThrowIfCancellationRequested(); var target = Codec.SafePath(Root, f.path); Progress("Verificando " + f.path, (int)((15.0 * planned++) / m.files.Count)); if (!(f.preserve && File.Exists(target)) && !Matches(target, f)) plan.Add(f); }
            var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The placeholder lets SafePath check the pending folder, then the last component is
            // removed to leave the folder itself.
            var pending = Codec.SafePath(Root, ".eltabex-update/downloads/pending/placeholder"); pending = Path.GetDirectoryName(pending);
            long bytes = plan.Sum(f => f.size), received = 0, existing = plan.Sum(f => File.Exists(Codec.SafePath(Root, f.path)) ? new FileInfo(Codec.SafePath(Root, f.path)).Length : 0L);
            // Space needed is new bytes plus current files to back up plus 128 MiB; e.g. 200 MiB
            // to download over 150 MiB of existing files requires 478 MiB free.
            var drive = new DriveInfo(Path.GetPathRoot(Root)); if (drive.AvailableFreeSpace < bytes + existing + 128L * 1024 * 1024) throw new IOException("No hay espacio suficiente para descargar y respaldar el parche.");
            // Downloads fill 15 to 85 percent; each result is hashed again because fetch is
            // supplied by the caller.
            foreach (var f in plan) { Token.ThrowIfCancellationRequested(); var tmp = Codec.SafePath(pending, f.path); fetch(m, f, tmp, n => { received += n; Progress("Descargando " + f.path + "  (" + (received / 1048576) + " / " + (bytes / 1048576) + " MB)", 15 + (int)(70.0 * received / Math.Max(1, bytes))); }); if (!Matches(tmp, f)) throw new InvalidDataException("El archivo descargado no coincide: " + f.path); }
            // The game may have been started while files were downloading.
            Token.ThrowIfCancellationRequested(); CheckGameClosed();
            var journal = new Journal { backup = ".eltabex-update/backups/" + id }; var jpath = Codec.SafePath(Root, ".eltabex-update/transaction.json");
            try { int i = 0; foreach (var f in plan) {
                var target = Codec.SafePath(Root, f.path); var tmp = Codec.SafePath(pending, f.path); bool had = File.Exists(target);
                // The backup folder is unique per run through the timestamp and random suffix, so
                // copying without overwrite throws on any collision rather than losing an older
                // backup.
                if (had) { var backupTarget = Codec.SafePath(Root, journal.backup + "/" + f.path); Directory.CreateDirectory(Path.GetDirectoryName(backupTarget)); File.Copy(target, backupTarget, false); }
                // The journal entry is saved before the target is overwritten, so a crash mid-copy
                // leaves a record Recover can undo; install progress runs from 85 to 99 percent.
                journal.changes.Add(new Change { path = f.path, hadOriginal = had }); Codec.AtomicText(jpath, Codec.Json.Serialize(journal)); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(tmp, target, true); if (!Matches(target, f)) throw new IOException("Error verificando el archivo instalado: " + f.path);
                Progress("Instalando " + f.path, 85 + (int)(14.0 * ++i / Math.Max(1, plan.Count)));
            } if (File.Exists(jpath)) File.Delete(jpath); }
            catch { Recover(); throw; }
            // The version state is written only after all files are installed and the journal is
            // gone.
            var state = new LocalState { version = m.version, installedUtc = DateTime.UtcNow.ToString("o") }; Codec.AtomicText(Codec.SafePath(Root, ".eltabex-version.json"), Codec.Json.Serialize(state));
            foreach (var f in plan) { var tmp = Codec.SafePath(pending, f.path); if (File.Exists(tmp)) File.Delete(tmp); }
            Progress(plan.Count == 0 ? "Archivos verificados. Todo al día." : "Actualización instalada correctamente.", 100);
            }
        }
        /// <summary>
        /// Any failure, such as a missing file, bad JSON or a null result, returns "Sin verificar",
        /// which never parses as a Version.
        /// </summary>
        public string InstalledVersion() { try { return Codec.Json.Deserialize<LocalState>(File.ReadAllText(Path.Combine(Root, ".eltabex-version.json"))).version; } catch { return "Sin verificar"; } }
    }
    public class LauncherSettings {
        public string gamePath;
    }
}
