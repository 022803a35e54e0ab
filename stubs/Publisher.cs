// Stand-in for the publisher of the update server, which can't be had here. It builds a release
// the way the launcher reads it, on the project's own Codec and Release types, and signs it with
// a key of its own, made once and kept beside it (out/bin/key.xml, git-ignored).
// Usage: mono Publisher.exe SERVED VERSION NOTES FILES [LAUNCHER]
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EltaBex;

static class Publisher {
    static ReleaseFile Entry(string path, string file) {
        return new ReleaseFile { path = path, size = new FileInfo(file).Length, sha256 = Codec.Hash(file) };
    }

    static void Main(string[] args) {
        string served = Path.GetFullPath(args[0]), version = args[1], files = Path.GetFullPath(args[3]);
        string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "key.xml");
        if (!File.Exists(keyPath)) using (var rsa = new RSACryptoServiceProvider(3072)) { rsa.PersistKeyInCsp = false; File.WriteAllText(keyPath, rsa.ToXmlString(true)); }
        string key = File.ReadAllText(keyPath);
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); File.WriteAllText(Path.Combine(served, "public.xml"), rsa.ToXmlString(false)); }
        string release = Path.Combine(served, "releases", version);
        var m = new Release { version = version, notes = args[2], publishedUtc = DateTime.UtcNow.ToString("o") };
        foreach (string file in Directory.GetFiles(files, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
            string path = file.Substring(files.Length + 1).Replace('\\', '/'), copy = Path.Combine(release, path);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(file, copy, true);
            m.files.Add(Entry(path, copy));
        }
        if (args.Length > 4) { string copy = Path.Combine(release, "EltaBexLauncher.exe"); File.Copy(args[4], copy, true); m.launcher = Entry("EltaBexLauncher.exe", copy); }
        Codec.Validate(m);
        byte[] payload = Encoding.UTF8.GetBytes(Codec.Json.Serialize(m));
        var envelope = new Envelope { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Codec.Sign(payload, key)) };
        Codec.AtomicText(Path.Combine(served, "manifest.json"), Codec.Json.Serialize(envelope));
        Console.WriteLine("Publicada la versión " + version + " en " + served);
    }
}
