/*
 * Tests update handling through Codec, UpdateEngine and ClientActions.ReplaceLauncher. Codec signs
 * and decodes manifests, validates releases and checks paths; UpdateEngine's Apply and Recover
 * install into and restore a game folder. Each instance works in its own temporary folder: Publish
 * lays out a package as releases/VERSION/PATH, CopyFromPackage serves Apply from it and records
 * each path in fetched, and the engine installs into game. Signed envelopes are built as the
 * publisher builds them: the release is serialized to UTF-8 JSON, the bytes are signed, and
 * payload and signature are both stored as base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace EltaBex.Tests {
    /// <summary>
    /// xUnit builds a new instance for every fact, so each test gets a fresh folder and an empty
    /// fetched list, and Dispose removes the folder afterwards.
    /// </summary>
    public class UpdateTests : IDisposable {
        /// <summary>
        /// Guid format "N" gives 32 hex digits without hyphens, so every instance gets its own
        /// folder name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "eltabex-tests-" + Guid.NewGuid().ToString("N"));
        readonly string package, game;
        /// <summary>
        /// Entry paths in the order CopyFromPackage was called, so a test can see which files Apply
        /// fetched.
        /// </summary>
        readonly List<string> fetched = new List<string>();

        public UpdateTests() { package = Path.Combine(dir, "package"); game = Path.Combine(dir, "game"); }
        /// <summary>
        /// The folder is deleted recursively, and nothing is deleted when a test never created it.
        /// </summary>
        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        /// <summary>
        /// The signature covers the exact payload bytes, so any change to the decoded text breaks
        /// it, as the tampering test shows.
        /// </summary>
        static string Signed(Release m, string key) {
            var payload = Encoding.UTF8.GetBytes(Codec.Json.Serialize(m));
            return Codec.Json.Serialize(new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Codec.Sign(payload, key)) });
        }

        /// <summary>
        /// Size and sha256 come from the file on disk at the moment of the call. Changing the file
        /// afterwards makes it disagree with its entry.
        /// </summary>
        static ReleaseFile Entry(string path, string file) { return new ReleaseFile { path = path, size = new FileInfo(file).Length, sha256 = Codec.Hash(file) }; }

        // A release laid out as the installer's local package: releases/VERSION/PATH.
        Release Publish(string version, params string[] pathsAndTexts) {
            // Arguments alternate path and content, so the count must be even: ("Game.exe",
            // "juego") writes one file with that text.
            var m = new Release { version = version };
            for (int i = 0; i < pathsAndTexts.Length; i += 2) {
                var file = Path.Combine(package, "releases", version, pathsAndTexts[i]);
                // The file is written first and its entry computed afterwards, so the manifest
                // matches what was written.
                Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, pathsAndTexts[i + 1]);
                m.files.Add(Entry(pathsAndTexts[i], file));
            }
            return m;
        }

        /// <summary>
        /// Has the shape of the fetch callback Apply takes. The source is resolved through SafePath
        /// under the package root, and progress is reported once with the whole size after the
        /// copy.
        /// </summary>
        void CopyFromPackage(Release m, ReleaseFile f, string dest, Action<long> progress) {
            fetched.Add(f.path); Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(Codec.SafePath(package, "releases/" + m.version + "/" + f.path), dest, true); progress(f.size);
        }

        /// <summary>
        /// Setting PersistKeyInCsp to false keeps the generated key out of the machine key store.
        /// ToXmlString(true) includes the private parameters that Sign needs.
        /// </summary>
        static string NewKey() { using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; return rsa.ToXmlString(true); } }

        /// <summary>
        /// Loads the full key and exports only its public parameters, which is what Decode takes.
        /// </summary>
        static string PublicPart(string key) { using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); return rsa.ToXmlString(false); } }

        [Fact]
        public void SignedManifestDecodesAndAChangedPayloadIsRefused() {
            var key = NewKey();
            var signed = Signed(new Release { version = "1.2.3", notes = "Notas", files = { new ReleaseFile { path = "Game.exe", size = 1, sha256 = new string('a', 64) } } }, key);
            var m = Codec.Decode(signed, PublicPart(key));
            Assert.Equal("1.2.3", m.version); Assert.Equal("Notas", m.notes);
            var envelope = Codec.Json.Deserialize<Envelope>(signed);
            // Only the version inside the payload changes while the old signature is kept, so
            // decoding must fail with the signature error.
            envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("1.2.3", "9.2.3")));
            Assert.Contains("firma", Assert.Throws<InvalidDataException>(() => Codec.Decode(Codec.Json.Serialize(envelope), PublicPart(key))).Message);
            // The public part of an unrelated key must also fail verification.
            Assert.Throws<InvalidDataException>(() => Codec.Decode(signed, PublicPart(NewKey())));
            // An envelope with an empty payload and no signature is refused.
            Assert.Throws<InvalidDataException>(() => Codec.Decode("{\"payload\":\"\"}", PublicPart(key)));
        }

        [Fact]
        public void ValidateRefusesUnsafeOrIncompleteReleases() {
            // Helper entries have size 1 and a 64-character hex hash, valid unless a test
            // overrides a field.
            Func<string, ReleaseFile> file = p => new ReleaseFile { path = p, size = 1, sha256 = new string('a', 64) };
            Func<ReleaseFile[], Release> release = fs => { var m = new Release { version = "1.0" }; m.files.AddRange(fs); return m; };
            // Baseline that must pass: Game.exe plus a file in a subfolder.
            Codec.Validate(release(new[] { file("Game.exe"), file("data/x.mpq") }));
            // Validate must refuse the non-numeric version "uno" and schema 2.
            Assert.Throws<InvalidDataException>(() => Codec.Validate(new Release { version = "uno", files = { file("Game.exe") } }));
            Assert.Throws<InvalidDataException>(() => Codec.Validate(new Release { version = "1.0", schema = 2, files = { file("Game.exe") } }));
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new ReleaseFile[0])));
            // Paths differing only in letter case count as duplicates.
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), file("game.EXE") })));
            // A negative size is refused, and so is a hash containing 'g', which is not a hex
            // digit.
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), new ReleaseFile { path = "a", size = -1, sha256 = new string('a', 64) } })));
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), new ReleaseFile { path = "a", size = 1, sha256 = new string('g', 64) } })));
            // Paths under save/, .eltabex-version.json and EltaBexLauncher.exe are refused as
            // ordinary release files.
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), file("save/a.d2s") })));
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), file(".eltabex-version.json") })));
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("Game.exe"), file("EltaBexLauncher.exe") })));
            // A release without Game.exe is refused.
            Assert.Throws<InvalidDataException>(() => Codec.Validate(release(new[] { file("data/x.mpq") })));
            // The launcher entry must be named EltaBexLauncher.exe.
            var renamed = release(new[] { file("Game.exe") }); renamed.launcher = file("Other.exe");
            Assert.Throws<InvalidDataException>(() => Codec.Validate(renamed));
        }

        [Fact]
        public void SafePathKeepsPathsUnderTheRoot() {
            // Forward-slash paths are joined under the root, and a trailing separator on the root
            // gives the same result.
            Assert.Equal(Path.Combine(dir, "data", "a.txt"), Codec.SafePath(dir, "data/a.txt"));
            Assert.Equal(Path.Combine(dir, "Game.exe"), Codec.SafePath(dir + Path.DirectorySeparatorChar, "Game.exe"));
            // Refused: parent steps, empty segments, rooted paths, backslashes, drive prefixes,
            // names ending in a dot or a space, device names even with an extension or in a
            // subfolder, %VAR% syntax and the empty string.
            foreach (var bad in new[] { "../x", "data/../../x", "a//b", "/etc/passwd", "a\\b", "c:x", "a.", "a ", "CON.txt", "data/nul", "%TEMP%", "" })
                Assert.Throws<InvalidDataException>(() => Codec.SafePath(dir, bad));
        }

        [Fact]
        public void ApplyInstallsFromTheLocalPackageAndThenFetchesNothing() {
            var m = Publish("1.0.0", "Game.exe", "juego", "d2hackmap/d2hackmap.exe", "mapa");
            var engine = new UpdateEngine(game);
            engine.Apply(m, CopyFromPackage);
            Assert.Equal("juego", File.ReadAllText(Path.Combine(game, "Game.exe")));
            Assert.Equal("mapa", File.ReadAllText(Path.Combine(game, "d2hackmap", "d2hackmap.exe")));
            Assert.Equal("1.0.0", engine.InstalledVersion());
            Assert.Equal(2, fetched.Count);
            // Applying the same release again fetches nothing, so files that already match their
            // entries are skipped.
            fetched.Clear(); engine.Apply(m, CopyFromPackage);
            Assert.Empty(fetched);
            // A completed Apply leaves no transaction.json behind, and Recover treats that file as
            // an update to undo.
            Assert.False(File.Exists(Path.Combine(game, ".eltabex-update", "transaction.json")));
        }

        [Fact]
        public void ApplyLeavesAnExistingPreservedFileAlone() {
            var m = Publish("1.0.0", "Game.exe", "juego", "D2.ini", "por defecto");
            // D2.ini is marked preserve and already exists locally, so Apply keeps the user's text
            // and never fetches it.
            m.files[1].preserve = true;
            Directory.CreateDirectory(game); File.WriteAllText(Path.Combine(game, "D2.ini"), "mio");
            new UpdateEngine(game).Apply(m, CopyFromPackage);
            Assert.Equal("mio", File.ReadAllText(Path.Combine(game, "D2.ini")));
            Assert.Equal(new[] { "Game.exe" }, fetched);
        }

        [Fact]
        public void ApplyRefusesADowngrade() {
            var engine = new UpdateEngine(game);
            engine.Apply(Publish("2.0.0", "Game.exe", "nuevo"), CopyFromPackage);
            // Installing 1.9.0 over 2.0.0 must be refused, and Game.exe must still hold the 2.0.0
            // text.
            Assert.Contains("anterior", Assert.Throws<InvalidDataException>(() => engine.Apply(Publish("1.9.0", "Game.exe", "viejo"), CopyFromPackage)).Message);
            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(game, "Game.exe")));
        }

        [Fact]
        public void ApplyRefusesAFetchedFileThatDoesNotMatchAndChangesNothing() {
            var engine = new UpdateEngine(game);
            engine.Apply(Publish("1.0.0", "Game.exe", "juego", "data/a.txt", "a"), CopyFromPackage);
            var m = Publish("1.1.0", "Game.exe", "juego 2", "data/a.txt", "a 2");
            // Overwrites the package copy after Entry hashed it, so the fetched data/a.txt no
            // longer matches. Apply must fail and leave every file at 1.0.0, including Game.exe,
            // whose new copy did match.
            File.WriteAllText(Path.Combine(package, "releases", "1.1.0", "data", "a.txt"), "a 3");
            Assert.Throws<InvalidDataException>(() => engine.Apply(m, CopyFromPackage));
            Assert.Equal("juego", File.ReadAllText(Path.Combine(game, "Game.exe")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(game, "data", "a.txt")));
            Assert.Equal("1.0.0", engine.InstalledVersion());
        }

        [Fact]
        public void ACancelledTokenStopsApply() {
            using (var cancellation = new CancellationTokenSource()) {
                var engine = new UpdateEngine(game) { Token = cancellation.Token };
                // The token is cancelled before Apply starts, so Apply must throw before Game.exe
                // is written.
                cancellation.Cancel();
                Assert.Throws<OperationCanceledException>(() => engine.Apply(Publish("1.0.0", "Game.exe", "juego"), CopyFromPackage));
                Assert.False(File.Exists(Path.Combine(game, "Game.exe")));
            }
        }

        [Fact]
        public void RecoverUndoesALeftoverTransaction() {
            var backup = Path.Combine(game, ".eltabex-update", "backups", "x");
            Directory.CreateDirectory(backup); File.WriteAllText(Path.Combine(backup, "Game.exe"), "original");
            File.WriteAllText(Path.Combine(game, "Game.exe"), "a medias"); File.WriteAllText(Path.Combine(game, "new.txt"), "nuevo");
            // The journal of an interrupted update. Game.exe had an original saved in the backup
            // folder, so Recover restores it; new.txt had none, so Recover deletes it.
            var journal = new Journal { backup = ".eltabex-update/backups/x", changes = { new Change { path = "Game.exe", hadOriginal = true }, new Change { path = "new.txt" } } };
            File.WriteAllText(Path.Combine(game, ".eltabex-update", "transaction.json"), Codec.Json.Serialize(journal));
            new UpdateEngine(game).Recover();
            Assert.Equal("original", File.ReadAllText(Path.Combine(game, "Game.exe")));
            Assert.False(File.Exists(Path.Combine(game, "new.txt")));
            Assert.False(File.Exists(Path.Combine(game, ".eltabex-update", "transaction.json")));
            // A backup path that leads out of the game folder must make Recover throw.
            journal.backup = "../elsewhere";
            File.WriteAllText(Path.Combine(game, ".eltabex-update", "transaction.json"), Codec.Json.Serialize(journal));
            Assert.Throws<InvalidDataException>(() => new UpdateEngine(game).Recover());
        }

        [Fact]
        public void ReplaceLauncherRefusesAWrongTargetOrAnUnmatchedManifest() {
            var key = NewKey();
            // ReplaceLauncher takes its verification key from this process-wide variable, set here
            // to the test key's public part.
            Environment.SetEnvironmentVariable("ELTABEX_UPDATES_KEY", PublicPart(key));
            var running = typeof(ClientActions).Assembly.Location;
            // The file holding ClientActions is recorded as the launcher, so the manifest's
            // launcher size and hash match a real file.
            var m = new Release { version = "1.0.0", files = { new ReleaseFile { path = "Game.exe", size = 1, sha256 = new string('a', 64) } }, launcher = Entry("EltaBexLauncher.exe", running) };
            Directory.CreateDirectory(dir);
            var manifest = Path.Combine(dir, "manifest.json"); File.WriteAllText(manifest, Signed(m, key));
            var other = Path.Combine(dir, "Other.exe"); File.WriteAllText(other, "x");
            Assert.Equal("Destino de launcher no permitido.", Assert.Throws<InvalidDataException>(() => ClientActions.ReplaceLauncher(other, -1, manifest, game)).Message);
            // No EltaBexLauncher.exe exists in dir, and this correctly named target gets the
            // invalid-target message.
            Assert.Equal("Destino de launcher inválido.", Assert.Throws<InvalidDataException>(() => ClientActions.ReplaceLauncher(Path.Combine(dir, "EltaBexLauncher.exe"), -1, manifest, game)).Message);
            m.launcher.sha256 = new string('0', 64); File.WriteAllText(manifest, Signed(m, key));
            // With a launcher hash that cannot match, Other.exe now gets the mismatch error
            // instead of the not-allowed one. The manifest check therefore comes before the
            // target-name check.
            Assert.Contains("no coincide", Assert.Throws<InvalidDataException>(() => ClientActions.ReplaceLauncher(other, -1, manifest, game)).Message);
        }
    }
}
