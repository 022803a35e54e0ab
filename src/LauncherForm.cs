/*
 * A WinForms launcher and installer that picks a game folder, fetches or reads a signed release
 * manifest, updates itself, applies the release and then starts the game. The constructor builds
 * the fixed layout and, unless in preview, runs a check when the form is first shown.
 * CheckAndUpdate is the central path: it decodes the release, may hand off to a new launcher
 * through SelfUpdate, applies files from the server or from a bundled package, and records the
 * folder and manifest. The busy, sessionChecked and updatePending flags are shared by every
 * handler, and RefreshInfo turns them into the enabled state of the play buttons. Diagnostic packs
 * logs into a ZIP chosen by the user.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EltaBex
{
    public class LauncherForm : Form
    {
        /// <summary>
        /// Fixed at construction; it switches titles, the banner resource, the shortcut and package
        /// checkboxes, and makes a plain check stop before applying anything.
        /// </summary>
        readonly bool install;
        /// <summary>
        /// The game folder in use. The folder picker can change it, and every file check, copy and
        /// launch resolves against it.
        /// </summary>
        string root;
        readonly Label status = new Label(), version = new Label(), folder = new Label();
        readonly ProgressBar bar = new ProgressBar();
        readonly Button update = new Button(), play = new Button(), choose = new Button(),
            map = new Button(), diagnose = new Button(), cancel = new Button();
        readonly CheckBox shortcut = new CheckBox(), localPackage = new CheckBox();
        readonly TextBox notes = new TextBox();
        /// <summary>
        /// Created at the start of CheckAndUpdate and disposed and set to null in its finally
        /// block. The Cancel button only acts while it is non-null.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// busy blocks re-entry and closing. sessionChecked means a manifest was read this session,
        /// or an offline fallback was accepted. updatePending means the installed game or the
        /// launcher differs from the latest release. RefreshInfo needs all three in the right state
        /// before it enables play.
        /// </summary>
        bool busy, sessionChecked, updatePending;
        Image brandBanner; Icon brandIcon;
        /// <summary>
        /// The last release decoded by CheckAndUpdate. The local-package copy delegate reads its
        /// version to find source files.
        /// </summary>
        Release latest;

        /// <summary>
        /// installer selects install mode. selectedRoot overrides every other folder choice.
        /// preview shows fixed sample text and skips the network check on Shown.
        /// </summary>
        public LauncherForm(bool installer, string selectedRoot = null, bool preview = false)
        {
            install = installer;
            // Removing the trailing backslash keeps Path.Combine and later path comparisons
            // consistent with folders typed without one.
            string selfRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string remembered = ClientActions.RememberedRoot();
            // An explicit root wins; in installer mode, or when no Game.exe sits beside the
            // launcher, the remembered root is used, else LocalAppData\EltaBex; otherwise the
            // launcher's own folder.
            root = selectedRoot ?? (installer || !File.Exists(Path.Combine(selfRoot, "Game.exe"))
                ? remembered ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "EltaBex") : selfRoot);
            Text = install ? "EltaBex · Instalación" : "EltaBex · Launcher";
            ClientSize = new Size(790, 760);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(19, 21, 25);
            ForeColor = Color.FromArgb(230, 230, 230);
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.None;
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The banner is copied into a new Bitmap so the resource stream and the decoded image
            // can be disposed right away. The form owns the copy and frees it in Dispose.
            using (var s = asm.GetManifestResourceStream(install ? "EltaBex.InstallerBanner" : "EltaBex.LauncherBanner"))
            using (var image = Image.FromStream(s)) brandBanner = new Bitmap(image);
            using (var s = asm.GetManifestResourceStream("EltaBex.Icon")) brandIcon = new Icon(s);
            Icon = brandIcon;
            Controls.Add(new PictureBox { Image = brandBanner, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Black, Bounds = new Rectangle(0, 0, 790, 293), TabStop = false });
            Controls.Add(new Panel { BackColor = Color.FromArgb(117, 91, 48), Bounds = new Rectangle(0, 293, 790, 2) });
            Controls.Add(new Label { Text = install
                    ? "INSTALA ELTABEX O SELECCIONA TU COPIA ACTUAL"
                    : "EL SANTUARIO TE ESPERA",
                AutoSize = true, Location = new Point(34, 311), ForeColor = Color.FromArgb(173, 176, 184) });
            version.SetBounds(34, 339, 722, 24); Controls.Add(version);
            folder.SetBounds(34, 369, 593, 24); folder.AutoEllipsis = true; Controls.Add(folder);
            Setup(choose, "Carpeta…", 642, 362, 114, 34);
            // Choosing a folder clears sessionChecked and updatePending, so play stays disabled
            // until the check that follows has read a manifest for the new folder.
            choose.Click += async delegate
            {
                using (var dialog = new FolderBrowserDialog { Description = "Elige una carpeta nueva o la que ya contiene Game.exe",
                    SelectedPath = Directory.Exists(root) ? root : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return;
                    root = dialog.SelectedPath; sessionChecked = false; updatePending = false;
                    ClientActions.RememberRoot(root); RefreshInfo();
                    await CheckAndUpdate(false);
                }
            };
            shortcut.SetBounds(34, 397, 375, 23); shortcut.Text = "Crear acceso directo al launcher";
            shortcut.Checked = true; shortcut.Visible = install; Controls.Add(shortcut);
            localPackage.SetBounds(415, 397, 342, 23); localPackage.Text = "Instalar desde el paquete local";
            // The package option only exists in installer mode with a manifest.json beside the
            // launcher executable. It starts checked whenever it is shown.
            localPackage.Visible = install && File.Exists(Path.Combine(selfRoot, "manifest.json"));
            localPackage.Checked = localPackage.Visible; Controls.Add(localPackage);
            notes.SetBounds(34, 431, 722, 105); notes.Multiline = true; notes.ReadOnly = true;
            notes.BorderStyle = BorderStyle.FixedSingle; notes.BackColor = Color.FromArgb(28, 31, 37);
            notes.ForeColor = ForeColor; notes.ScrollBars = ScrollBars.Vertical;
            notes.Text = "Consultando las notas y la versión disponible…";
            Controls.Add(notes);
            status.SetBounds(34, 550, 722, 42); status.Text = "Preparando…"; Controls.Add(status);
            bar.SetBounds(34, 606, 722, 16); Controls.Add(bar);
            Setup(update, install ? "Instalar / Actualizar" : "Actualizar / Reparar", 34, 642, 211, 43);
            update.Click += async delegate { await CheckAndUpdate(true); };
            Setup(play, "JUGAR", 258, 642, 145, 43); play.BackColor = Color.FromArgb(126, 91, 39);
            play.Click += delegate { Launch(false); };
            Setup(map, "MAPHACK", 416, 642, 150, 43); map.Click += delegate { Launch(true); };
            Setup(diagnose, "Diagnóstico", 579, 642, 177, 43);
            diagnose.Click += async delegate { await Diagnostic(); };
            Setup(cancel, "Cancelar", 636, 699, 120, 30); cancel.Enabled = false;
            // Only signals the token. The running operation sees it at its next check, throws
            // OperationCanceledException, and the catch in CheckAndUpdate sets the final status.
            cancel.Click += delegate { if (cancellation != null) { cancellation.Cancel(); status.Text = "Cancelando la descarga…"; } };
            Controls.Add(new Label { Text = "EltaBex · Beta cerrada · Launcher " + ClientActions.Version, AutoSize = true,
                ForeColor = Color.Gray, Location = new Point(34, 706) });
            // Closing is refused while busy so an update or ZIP is not cut off half written.
            // SelfUpdate clears busy before it closes the form for this reason.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (busy) { e.Cancel = true; MessageBox.Show("Espera a que termine la operación. Puedes cancelar una descarga con Cancelar.", "EltaBex"); }
            };
            RefreshInfo();
            // Preview never subscribes to Shown, so no network or file work starts and the buttons
            // keep the state RefreshInfo gave them.
            if (preview)
            {
                status.Text = "Vista previa · consulta de actualizaciones al abrir";
                notes.Text = "EltaBex 1.0.1" + Environment.NewLine + Environment.NewLine +
                    "Maphack integrado y mejoras del launcher." + Environment.NewLine +
                    "Las próximas notas se cargarán desde notas-parche.txt al publicar.";
            }
            else Shown += async delegate { await CheckAndUpdate(false); };
        }

        /// <summary>
        /// The banner and icon are disposed after the base class has disposed the PictureBox and
        /// the form, so no control still draws them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) { if (brandBanner != null) brandBanner.Dispose(); if (brandIcon != null) brandIcon.Dispose(); }
        }

        /// <summary>
        /// Applies the shared flat style and bounds to a button and adds it to the form. It does
        /// not attach a Click handler.
        /// </summary>
        void Setup(Button b, string text, int x, int y, int w, int h)
        {
            b.Text = text; b.SetBounds(x, y, w, h); b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(85, 79, 66);
            b.BackColor = Color.FromArgb(39, 41, 46); b.ForeColor = ForeColor; Controls.Add(b);
        }

        /// <summary>
        /// Play needs no running operation, a checked session, no pending update, Game.exe, and the
        /// version file in root. Maphack also needs MapPath to return a path. UpdateEngine is
        /// rebuilt on each call, so the shown version follows root.
        /// </summary>
        void RefreshInfo()
        {
            folder.Text = root;
            version.Text = "Versión instalada: " + new UpdateEngine(root).InstalledVersion();
            bool ready = !busy && sessionChecked && !updatePending &&
                File.Exists(Path.Combine(root, "Game.exe")) && File.Exists(Path.Combine(root, ".eltabex-version.json"));
            play.Enabled = ready;
            map.Enabled = ready && ClientActions.MapPath(root) != null;
        }

        /// <summary>
        /// Toggles the inputs that must not change during an operation, enables Cancel only while
        /// busy, then calls RefreshInfo so the play buttons follow the new busy state.
        /// </summary>
        void SetBusy(bool value)
        {
            busy = value; update.Enabled = !value; choose.Enabled = !value; diagnose.Enabled = !value;
            localPackage.Enabled = !value; cancel.Enabled = value; RefreshInfo();
        }

        /// <summary>
        /// Used as the engine's Progress callback from worker threads. It marshals onto the UI
        /// thread with BeginInvoke and skips reports before the handle exists or after disposal.
        /// The percent is clamped before it reaches the bar: 130 becomes 100 and -5 becomes 0.
        /// </summary>
        void Report(string text, int percent)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(delegate { if (IsDisposed) return; status.Text = text; bar.Value = Math.Max(0, Math.Min(100, percent)); }));
        }

        /// <summary>
        /// Appends one timestamped line per exception. Once the log exceeds 2 MiB it is renamed
        /// with a UTC timestamp suffix and a new file starts. Any failure while logging is
        /// swallowed, so callers never get a second exception from here.
        /// </summary>
        void LogError(Exception e)
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EltaBexLauncher", "launcher-errors.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                    File.Move(path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + e + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Returns false when the release needs no new launcher. Otherwise it stages the new
        /// executable, starts it elevated with replacement arguments, closes this form and returns
        /// true. CheckAndUpdate then stops at once.
        /// </summary>
        async Task<bool> SelfUpdate(UpdateEngine engine, Release release, string signed)
        {
            if (!ClientActions.NeedsLauncher(release, Application.ExecutablePath)) return false;
            // The staging folder is named after the expected launcher hash, so each launcher build
            // gets its own folder. If a matching file is already there, the download is skipped.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EltaBexLauncher", "updates", release.launcher.sha256);
            Directory.CreateDirectory(dir);
            string next = Path.Combine(dir, "EltaBexLauncher.exe");
            string manifest = Path.Combine(dir, "manifest.json");
            status.Text = "Actualizando el launcher…";
            if (!UpdateEngine.Matches(next, release.launcher)) await Task.Run(() => engine.Download(release, release.launcher, next, delegate { }));
            // The signed manifest text is saved beside the staged launcher, and its path is passed
            // on the command line together with the current executable path, this process id and
            // root.
            Codec.AtomicText(manifest, signed);
            ProcessStartInfo p = new ProcessStartInfo(next,
                "--replace-launcher " + ClientActions.Quote(Application.ExecutablePath) + " " +
                Process.GetCurrentProcess().Id + " " + ClientActions.Quote(manifest) + " " +
                ClientActions.Quote(root));
            // The runas verb needs UseShellExecute. A declined elevation prompt raises
            // Win32Exception 1223, which CheckAndUpdate reports as a cancelled Windows prompt.
            p.WorkingDirectory = dir; p.UseShellExecute = true; p.Verb = "runas";
            Process.Start(p);
            // busy is cleared by hand because FormClosing would otherwise cancel this Close while
            // the check is still running.
            busy = false; Close(); return true;
        }

        /// <summary>
        /// With apply false it only reads the release, refreshes notes and flags, and may
        /// self-update. Applying happens when apply is true and not in installer mode. The finally
        /// block always disposes the token source and, unless the form is disposed, leaves busy
        /// mode.
        /// </summary>
        async Task CheckAndUpdate(bool apply)
        {
            // Shown, the folder picker and the update button all come here, so a second call while
            // one is running is ignored.
            if (busy) return;
            SetBusy(true);
            cancellation = new CancellationTokenSource();
            try
            {
                UpdateEngine engine = new UpdateEngine(root) { Token = cancellation.Token, Progress = Report };
                // The bundled package is used only in installer mode with its checkbox visible and
                // ticked. Otherwise the manifest comes from the server through engine.Fetch.
                bool fromPackage = install && localPackage.Visible && localPackage.Checked;
                string payloadRoot = AppDomain.CurrentDomain.BaseDirectory, signed;
                if (fromPackage)
                {
                    signed = File.ReadAllText(Path.Combine(payloadRoot, "manifest.json"));
                    // The bundled manifest is decoded with the key that the launcher trusts, the
                    // same one as the server's and the cached manifest's.
                    latest = Codec.Decode(signed, Codec.PublicKey);
                }
                else { latest = await Task.Run<Release>(engine.Fetch); signed = engine.LastManifestText; }
                // Set once a manifest has been decoded, so launching is allowed even when a check
                // without apply ends early below.
                sessionChecked = true;
                notes.Text = "EltaBex " + latest.version + Environment.NewLine + Environment.NewLine + latest.notes;
                // A version string that differs from the installed one counts as pending, newer or
                // older alike, as does a needed launcher replacement.
                updatePending = engine.InstalledVersion() != latest.version || ClientActions.NeedsLauncher(latest, Application.ExecutablePath);
                bool restarted = await SelfUpdate(engine, latest, signed);
                if (restarted) return;
                // A plain check in installer mode never touches files. It only says whether the
                // chosen folder already holds Game.exe.
                if (!apply && install)
                {
                    status.Text = File.Exists(Path.Combine(root, "Game.exe")) ? "Copia existente seleccionada. Pulsa Instalar / Actualizar para verificarla." : "Elige la carpeta y pulsa Instalar / Actualizar.";
                    return;
                }
                // A background check defers while the game runs and only reports whether an update
                // is waiting.
                if (!apply && UpdateEngine.IsGameRunning())
                {
                    status.Text = updatePending ? "Hay una actualización. Cierra el juego y pulsa Actualizar / Reparar." : "Al día. Puedes abrir otra instancia del juego.";
                    return;
                }
                // An explicit update goes through CheckGameClosed before any file is written.
                UpdateEngine.CheckGameClosed();
                // For the local package, each file is copied from releases/<version>/<path> under
                // the launcher folder, resolved through SafePath, in 128 KiB chunks. The token is
                // checked between chunks and each chunk's byte count is reported.
                if (fromPackage) await Task.Run(() => engine.Apply(latest,
                    delegate(Release m, ReleaseFile f, string dest, Action<long> progress)
                    {
                        string src = Codec.SafePath(payloadRoot, "releases/" + m.version + "/" + f.path);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (FileStream input = File.OpenRead(src))
                        using (FileStream output = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        {
                            byte[] b = new byte[128 * 1024]; int r;
                            while ((r = input.Read(b, 0, b.Length)) > 0)
                            {
                                cancellation.Token.ThrowIfCancellationRequested(); output.Write(b, 0, r); progress(r);
                            }
                            // Flush(true) pushes the data through to disk before the engine goes
                            // on with the file.
                            output.Flush(true);
                        }
                    }));
                else await Task.Run(() => engine.Apply(latest, engine.Download));
                // The running launcher copies itself into root as EltaBexLauncher.exe unless it
                // already runs from that path. Full paths are compared without regard to case, as
                // Windows paths are.
                string current = Codec.SafePath(root, "EltaBexLauncher.exe");
                if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(Application.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, current, true);
                // A failure to set up the gateway is logged and kept, not thrown, so a finished
                // install still records its folder, shortcut and manifest, then warns.
                string networkIssue = null;
                try { ClientActions.EnsureGateway(); }
                catch (Exception e) { LogError(e); networkIssue = e.Message; }
                ClientActions.RememberRoot(root);
                if (install && shortcut.Checked) MakeShortcut(current);
                // Saved after a successful apply so that notes can still be shown offline: the
                // WebException fallback below decodes this file.
                Codec.AtomicText(Codec.SafePath(root, ".eltabex-lastmanifest.json"), signed);
                updatePending = false; status.Text = "EltaBex " + latest.version + " listo. Usa el acceso directo al launcher para jugar.";
                if (networkIssue != null)
                {
                    status.Text = "Instalación completada. Falta configurar la entrada de EltaBex al servidor.";
                    MessageBox.Show("El juego quedó instalado y el acceso directo se creó si lo seleccionaste. No se modificó la lista de servidores." + Environment.NewLine + Environment.NewLine +
                        networkIssue + Environment.NewLine + Environment.NewLine +
                        "Envía el diagnóstico al administrador para configurar la conexión.", "Conexión al servidor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (OperationCanceledException) { status.Text = "Descarga cancelada. Puedes volver a intentarlo."; }
            catch (Win32Exception w) when (w.NativeErrorCode == 1223) { status.Text = "Operación cancelada en el aviso de Windows."; }
            catch (Win32Exception w) { LogError(w); status.Text = w.Message; }
            catch (Exception e)
            {
                // A network failure with Game.exe and the version file present becomes offline
                // mode: sessionChecked is set so RefreshInfo allows play, and notes come from the
                // cached manifest if it decodes.
                LogError(e);
                if (e is WebException && File.Exists(Path.Combine(root, ".eltabex-version.json")) && File.Exists(Path.Combine(root, "Game.exe")))
                {
                    sessionChecked = true; status.Text = "Sin conexión al servidor de parches. Puedes usar tu versión instalada.";
                    try { Release cached = Codec.Decode(File.ReadAllText(Path.Combine(root, ".eltabex-lastmanifest.json")), Codec.PublicKey); notes.Text = "EltaBex " + cached.version + Environment.NewLine + Environment.NewLine + cached.notes; }
                    catch { notes.Text = "No se pudieron consultar las notas del parche."; }
                }
                else
                {
                    // Any other failure only updates the status during a background check. A
                    // message box appears only when the user asked to apply.
                    status.Text = "No se completó la operación: " + e.Message;
                    if (apply) MessageBox.Show(e.Message, "EltaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally { cancellation.Dispose(); cancellation = null; if (!IsDisposed) SetBusy(false); }
        }

        /// <summary>
        /// GuardLaunch runs first and throws when the session is not checked or an update is
        /// pending, so play stays blocked even if a button is enabled. A declined elevation prompt,
        /// code 1223, is ignored without logging.
        /// </summary>
        void Launch(bool maphack)
        {
            try
            {
                ClientActions.GuardLaunch(root, sessionChecked, updatePending);
                Process.Start(maphack ? ClientActions.MapStart(root) : ClientActions.GameStart(root));
            }
            catch (Win32Exception w) when (w.NativeErrorCode == 1223) { }
            catch (Win32Exception w) { LogError(w); MessageBox.Show(w.Message, "EltaBex"); }
            catch (Exception e) { LogError(e); MessageBox.Show(e.Message, "EltaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// WScript.Shell is late-bound by ProgID, so no COM interop reference is needed; Save
        /// writes EltaBex.lnk, replacing one of the same name.
        /// </summary>
        static void MakeShortcut(string launcher)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EltaBex.lnk");
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { launcher });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(launcher) });
            // The ",0" suffix takes the first icon resource embedded in the launcher executable.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { launcher + ",0" });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }

        /// <summary>
        /// Asks for a ZIP destination, gathers logs on a worker thread, writes them to a partial
        /// file and moves it into place. busy mode blocks closing meanwhile.
        /// </summary>
        async Task Diagnostic()
        {
            using (SaveFileDialog save = new SaveFileDialog { Title = "Guardar diagnóstico para enviarlo a Rolando",
                Filter = "Archivo ZIP|*.zip", FileName = "EltaBex-diagnostico-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" })
            {
                if (save.ShowDialog() != DialogResult.OK) return;
                // Cancel is disabled again after SetBusy because this job takes no cancellation
                // token.
                SetBusy(true); cancel.Enabled = false;
                try
                {
                    string dest = save.FileName;
                    await Task.Run(delegate
                    {
                        List<string> paths = new List<string>();
                        if (Directory.Exists(root))
                            foreach (string name in Directory.GetFiles(root))
                            {
                                string leaf = Path.GetFileName(name);
                                // Only files directly in root whose names start with EltaBexCore
                                // and end in .log or .dmp are taken. Subfolders are not searched.
                                if (leaf.StartsWith("EltaBexCore", StringComparison.OrdinalIgnoreCase) && (leaf.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || leaf.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))) paths.Add(name);
                            }
                        if (Directory.Exists(root))
                        {
                            // The pattern narrows the D2*.txt glob to names made only of digits
                            // and hyphens after D2, so D2-17.txt matches and D2notes.txt does not.
                            // Only the most recently written match is kept.
                            string newest = Directory.GetFiles(root, "D2*.txt")
                                .Where(delegate(string p)
                                {
                                    return Regex.IsMatch(Path.GetFileName(p),
                                        "^D2[-\\d]+\\.txt$", RegexOptions.IgnoreCase);
                                })
                                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                            if (newest != null) paths.Add(newest);
                        }
                        string launcherLog = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                            "EltaBexLauncher", "launcher-errors.log");
                        if (File.Exists(launcherLog)) paths.Add(launcherLog);
                        // Sizes are summed before any writing, so the 512 MB limit fails fast
                        // without leaving a partial ZIP.
                        long total = paths.Sum(delegate(string p) { return new FileInfo(p).Length; });
                        if (total > 512L * 1024 * 1024)
                            throw new IOException("Los diagnósticos superan 512 MB. Selecciona manualmente los logs del último fallo.");
                        // The archive is built in dest plus .partial. The finally block deletes
                        // that file when a step throws, so dest holds either a complete ZIP or, if
                        // one was there, its earlier contents.
                        string temp = dest + ".partial";
                        try
                        {
                            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
                            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                            {
                                // The first entry is a text summary of launcher, OS, runtime and
                                // installed game versions.
                                ZipArchiveEntry info = zip.CreateEntry("equipo.txt"); using (StreamWriter w = new StreamWriter(info.Open()))
                                {
                                    w.WriteLine("EltaBex Launcher " + ClientActions.Version);
                                    w.WriteLine("Fecha UTC: " + DateTime.UtcNow.ToString("o"));
                                    w.WriteLine("Windows: " + Environment.OSVersion);
                                    w.WriteLine("CLR: " + Environment.Version);
                                    w.WriteLine("Versión juego: " + new UpdateEngine(root).InstalledVersion());
                                    w.WriteLine("Incluye logs que pueden contener nombres de personajes/cuentas; no incluye guardados ni claves.");
                                }
                                foreach (string path in paths)
                                {
                                    ZipArchiveEntry e = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
                                    // ReadWrite and Delete sharing let logs be read while another
                                    // process still has them open for writing.
                                    using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                    using (Stream target = e.Open()) source.CopyTo(target);
                                }
                            }
                            // File.Move here does not overwrite, so an existing destination is
                            // deleted first.
                            if (File.Exists(dest)) File.Delete(dest);
                            File.Move(temp, dest);
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                    });
                    status.Text = "Diagnóstico guardado. Envíalo manualmente a Rolando.";
                    MessageBox.Show("ZIP creado. Puede incluir nombres de personajes o cuentas presentes en los logs. No se envió automáticamente.", "EltaBex");
                }
                catch (Exception e)
                {
                    LogError(e); MessageBox.Show(e.Message, "EltaBex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { SetBusy(false); }
            }
        }
    }
}
