/*
 * Provides the launcher's helper actions. It adds a realm entry to the per-user Battle.net gateway
 * list in the registry, remembers the chosen game folder in a JSON settings file, and builds
 * elevated start info for the game and the map tool. It also checks launch preconditions and swaps
 * the launcher executable for a verified copy of itself. The gateway path runs EnsureGateway, then
 * DecodeGateways, MergeGateways and EncodeGateways under a named mutex, so the stored value keeps
 * its registry kind and text encoding. Entry.Main picks replacement mode, preview mode or the
 * normal form loop from its arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EltaBex {
public static class ClientActions {
    public const string Version = "0.2.2";
    public static string SettingsPath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveLor", "settings.json"); }
    }

    /// <summary>
    /// Returns null only when raw is null. A string array, a string or a byte array is decoded and
    /// validated, and any other input throws, so EnsureGateway never rewrites a value it cannot
    /// parse.
    /// </summary>
    public static string[] DecodeGateways(object raw, out bool unicode) {
        unicode = false;
        if (raw == null) return null;
        var text = raw as string[];
        if (text != null) { ValidateGateways(text); return text; }
        string value = raw as string;
        var bytes = raw as byte[];
        if (bytes != null) {
            // Two ASCII characters in UTF-16LE leave bytes 1 and 3 zero, so such data is read as
            // UTF-16. The encoder is built to throw on invalid sequences.
            unicode = bytes.Length >= 4 && bytes[1] == 0 && bytes[3] == 0;
            if (unicode) {
                if (bytes.Length % 2 != 0) throw new InvalidDataException("Lista UTF-16 incompleta; se conserva sin cambios.");
                value = new UnicodeEncoding(false, false, true).GetString(bytes);
            }
            else value = Encoding.Default.GetString(bytes);
            // A binary list must end with a NUL separator. An empty decoded string is rejected
            // here as well.
            if (value.Length == 0 || value[value.Length - 1] != '\0') throw new InvalidDataException("Lista binaria sin terminador; se conserva sin cambios.");
        }
        // Here value is null if raw was not a string; a string with no NUL separator is also
        // rejected.
        if (value == null || value.IndexOf('\0') < 0) throw new InvalidDataException("Formato de servidores desconocido; se conserva sin cambios.");
        // All trailing NULs are trimmed before splitting, so "a\0b\0\0" becomes ["a","b"].
        text = value.TrimEnd('\0').Split('\0');
        ValidateGateways(text);
        return text;
    }

    public static void ValidateGateways(string[] list) {
        int version, type;
        // The layout is version 1002, a non-negative integer, then triples. A five-element list
        // passes because (5-2)%3 is 0.
        if (list.Length < 2 || (list.Length - 2) % 3 != 0 || !int.TryParse(list[0], out version) || version != 1002 || !int.TryParse(list[1], out type) || type < 0) throw new InvalidDataException("Lista de servidores desconocida; se conserva sin cambios.");
        for (int i = 2; i < list.Length; i += 3) {
            int port;
            // In each triple the first and third fields must be non-blank, and the middle field
            // must parse as an integer, such as "-5".
            if (string.IsNullOrWhiteSpace(list[i]) || string.IsNullOrWhiteSpace(list[i + 2]) || !int.TryParse(list[i + 1], out port)) throw new InvalidDataException("Entrada de servidor incompleta; se conserva sin cambios.");
        }
    }

    /// <summary>
    /// Writes back in the shape it was read. A byte array is re-encoded with the encoding chosen
    /// while decoding, a string gets a double-NUL ending, and any other original returns the array
    /// itself.
    /// </summary>
    public static object EncodeGateways(string[] list, object original, bool unicode) {
        string value = string.Join("\0", list) + "\0\0";
        if (original is byte[]) return (unicode ? new UnicodeEncoding(false, false, true) : Encoding.Default).GetBytes(value);
        if (original is string) return value;
        return list;
    }

    public static string[] MergeGateways(string[] current) {
        // With no existing list, the result is a complete minimal list holding only this realm's
        // triple.
        if (current == null || current.Length == 0) return new[] { "1002", "01", "realm.example", "-5", "Eltabex" };
        ValidateGateways(current);
        string[] list = (string[])current.Clone();
        // The first triple matching by host, address or display name has only its host rewritten,
        // and the list is returned. The clone leaves current untouched so EnsureGateway can
        // compare the two.
        for (int i = 2; i < list.Length; i += 3) if (string.Equals(list[i], "realm.example", StringComparison.OrdinalIgnoreCase) || string.Equals(list[i], "203.0.113.10", StringComparison.OrdinalIgnoreCase) || string.Equals(list[i + 2], "Eltabex", StringComparison.OrdinalIgnoreCase)) { list[i] = "realm.example"; return list; }
        // No match found, so the realm triple is appended after the existing entries.
        return list.Concat(new[] { "realm.example", "-5", "Eltabex" }).ToArray();
    }

    public static void EnsureGateway() {
        // The named mutex serialises this read-modify-write across processes in the session. An
        // abandoned mutex still counts as acquired.
        using (var mutex = new Mutex(false, @"Local\EltaBexGatewayConfiguration")) {
        bool locked = false;
        try {
            try { locked = mutex.WaitOne(TimeSpan.FromSeconds(10)); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) throw new IOException("Configuración de servidores ocupada.");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Battle.net\Configuration")) {
                object raw = key.GetValue("Diablo II Battle.net Gateways", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                bool unicode;
                string[] current = DecodeGateways(raw, out unicode);
                string[] next = MergeGateways(current);
                // The kind is read before writing so SetValue keeps the original registry type. A
                // missing value is created as MultiString.
                RegistryValueKind kind = raw == null ? RegistryValueKind.MultiString : key.GetValueKind("Diablo II Battle.net Gateways");
                // Writes only when the list changes. The backup, named by the UTC time to
                // milliseconds, is saved first so the previous kind and raw value can be restored.
                if (current == null || !current.SequenceEqual(next)) {
                    string backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveLor", "gateway-backups", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json");
                    Codec.AtomicText(backup, Codec.Json.Serialize(new { previousKind = kind.ToString(), previousRaw = raw, previous = current }));
                    key.SetValue("Diablo II Battle.net Gateways", EncodeGateways(next, raw, unicode), kind);
                }
            }
        } finally { if (locked) mutex.ReleaseMutex(); }
        }
    }

    public static string RememberedRoot() {
        // Any failure, such as a missing file or unreadable JSON, yields null rather than an
        // exception.
        try { return Codec.Json.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath)).gamePath; } catch { return null; }
    }

    public static void RememberRoot(string path) {
        // Stores the absolute path so later reads don't depend on the current directory.
        Codec.AtomicText(SettingsPath, Codec.Json.Serialize(new LauncherSettings { gamePath = Path.GetFullPath(path) }));
    }

    public static string MapPath(string root) {
        // Candidates are tried in order and the first existing file wins.
        foreach (string relative in new[] { "d2hackmap/d2hackmap.exe", "support/d2hackmap/d2hackmap.exe" }) {
            string candidate = Codec.SafePath(root, relative);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static ProcessStartInfo GameStart(string root) {
        // With shell execution, the runas verb requests elevation. The working directory is the
        // game folder.
        return new ProcessStartInfo(Codec.SafePath(root, "Game.exe"), "-lng ESP") { WorkingDirectory = Path.GetFullPath(root), UseShellExecute = true, Verb = "runas" };
    }

    public static ProcessStartInfo MapStart(string root) {
        string map = MapPath(root);
        if (map == null) throw new FileNotFoundException("El maphack todavía no está instalado. Pulsa Actualizar / Reparar.");
        return new ProcessStartInfo(map) { WorkingDirectory = Path.GetDirectoryName(map), UseShellExecute = true, Verb = "runas" };
    }

    /// <summary>
    /// Checks run in a fixed order, so the message names the first blocking condition; an
    /// interrupted update outranks a missing Game.exe.
    /// </summary>
    public static void GuardLaunch(string root, bool checkedThisSession, bool updatePending) {
        if (File.Exists(Codec.SafePath(root, ".eltabex-update/transaction.json"))) throw new IOException("Hay una actualización pendiente de recuperación. Pulsa Actualizar / Reparar.");
        if (!File.Exists(Codec.SafePath(root, "Game.exe"))) throw new IOException("Selecciona o instala primero la carpeta del juego.");
        if (!checkedThisSession) throw new IOException("Espera a que el launcher consulte las actualizaciones.");
        if (updatePending) throw new IOException("Hay una actualización pendiente. Cierra las instancias del juego y actualiza antes de abrir otra.");
        if (!File.Exists(Codec.SafePath(root, ".eltabex-version.json"))) throw new IOException("Primero verifica esta copia con Actualizar / Reparar.");
    }

    /// <summary>
    /// Applies Windows argument escaping: backslashes stay literal unless a quote follows. Before a
    /// quote they are doubled plus one, and trailing ones are doubled, so C:\a\ becomes "C:\a\\".
    /// </summary>
    public static string Quote(string arg) {
        var sb = new StringBuilder("\""); int bs = 0;
        foreach (char c in arg) { if (c == '\\') bs++; else { if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append(c); } else { sb.Append('\\', bs); sb.Append(c); } bs = 0; } }
        sb.Append('\\', bs * 2); return sb.Append('"').ToString();
    }

    public static bool NeedsLauncher(Release release, string executable) {
        // True only when the manifest names a launcher and the given executable fails to match it.
        return release.launcher != null && !UpdateEngine.Matches(executable, release.launcher);
    }

    /// <summary>
    /// Runs inside the new launcher. It checks its own file against the signed manifest and limits
    /// the target to known launcher or installer names. It then waits for the old process, swaps
    /// the files and restarts the target.
    /// </summary>
    public static void ReplaceLauncher(string target, int parentId, string signedManifest, string root) {
        var release = Codec.Decode(File.ReadAllText(signedManifest), Codec.PublicKey);
        string running = System.Reflection.Assembly.GetExecutingAssembly().Location;
        if (release.launcher == null || !UpdateEngine.Matches(running, release.launcher)) throw new InvalidDataException("El nuevo launcher no coincide con el manifiesto firmado.");
        target = Path.GetFullPath(target);
        string targetName = Path.GetFileNameWithoutExtension(target);
        if (!targetName.Equals("EltaBexLauncher", StringComparison.OrdinalIgnoreCase) && !targetName.StartsWith("EltaBexInstaller", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Destino de launcher no permitido.");
        if (!Path.GetExtension(target).Equals(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) throw new InvalidDataException("Destino de launcher inválido.");
        Codec.SafePath(Path.GetDirectoryName(target), Path.GetFileName(target));
        // An ArgumentException means the parent process has already exited, so replacement
        // proceeds. A timeout aborts.
        try { using (var parent = Process.GetProcessById(parentId)) if (!parent.WaitForExit(45000)) throw new IOException("El launcher anterior no se cerró."); } catch (ArgumentException) {}
        // A unique temporary name next to the target keeps the copy on the same volume for
        // File.Replace.
        string next = target + ".next-" + Guid.NewGuid().ToString("N") + ".exe", old = target + ".previous";
        try {
            File.Copy(running, next, false);
            if (!UpdateEngine.Matches(next, release.launcher)) throw new IOException("Error copiando el launcher nuevo.");
            // A stale backup is deleted first so File.Replace can store the current target as the
            // new backup.
            if (File.Exists(old)) File.Delete(old);
            File.Replace(next, target, old);
        } finally { if (File.Exists(next)) File.Delete(next); }
        // The restart passes the root back so the launcher reopens on the same game folder.
        Process.Start(new ProcessStartInfo(target, "--root " + Quote(root)) { WorkingDirectory = Path.GetDirectoryName(target), UseShellExecute = true });
    }
}

static class Entry {
    [STAThread] static void Main(string[] args) {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Replacement mode needs exactly five arguments. A bad process id or any failure is shown
        // in a message box.
        if (args.Length == 5 && args[0] == "--replace-launcher") {
            try { ClientActions.ReplaceLauncher(args[1], int.Parse(args[2]), args[3], args[4]); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message, "Actualización del launcher", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
            return;
        }
        System.Windows.Forms.Application.ThreadException += (s, e) => System.Windows.Forms.MessageBox.Show(e.Exception.Message, "EltaBex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        // Installer mode is inferred when the executable name contains "Installer".
        bool installerMode = Path.GetFileNameWithoutExtension(System.Windows.Forms.Application.ExecutablePath).IndexOf("Installer", StringComparison.OrdinalIgnoreCase) >= 0;
        string forcedRoot = args.Length == 2 && args[0] == "--root" ? args[1] : null;
        bool preview = args.Length == 2 && args[0] == "--preview";
        using (var form = new LauncherForm(installerMode, forcedRoot, preview)) {
            // Preview mode renders the form once into the image file named by args[1] and exits
            // without a message loop.
            if (preview) { form.Show(); System.Windows.Forms.Application.DoEvents(); using (var bitmap = new System.Drawing.Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0,0,bitmap.Width,bitmap.Height)); bitmap.Save(args[1]); } return; }
            System.Windows.Forms.Application.Run(form);
        }
    }
}
}
