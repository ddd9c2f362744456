/*
 * Keeps the game folder in step with a signed release list from the site, with crash recovery
 * through a staging folder. Run holds a lock file, calls Recover to finish or undo any interrupted
 * update, and then fetches and verifies the release list. It downloads each changed file into
 * staging and checks its size and hash there. Only then does it write a journal and swap the files
 * in, and the cached list is replaced last. If the site cannot be reached, the run still succeeds
 * when the cached list verifies and every listed file on disk matches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RenreTra {
    /// <summary>
    /// Outer JSON of a release list: base64 text of the release JSON, and a base64 RSA signature
    /// over those decoded bytes.
    /// </summary>
    public sealed class SignedDocument {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// Signed release contents, accepted only after VerifyManifest has checked the channel,
    /// revision and file entries.
    /// </summary>
    public sealed class Release {
        public int revision { get; set; }
        public string channel { get; set; }
        public ReleaseFile[] files { get; set; }
    }

    public sealed class ReleaseFile {
        public string name { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Revision now installed; Offline is set only when the site was unreachable and the local
    /// install verified against the cache.
    /// </summary>
    sealed class UpdateResult {
        internal int Revision;
        internal bool Offline;
    }

    sealed class Updater {
        internal const string Channel = "dorlemex-classic-v2";
        internal const string DefaultSite = "https://dorlemex.example/";
        /// <summary>
        /// Exact set of names a release must list, each once; nothing outside this list is ever
        /// written into the folder.
        /// </summary>
        internal static readonly string[] Files = { "Dorlemex.exe", "Dorlemex.pic", "DorlemexActionBar.pic", "DorlemexBrand.pic", "DorlemexSidebar.pic", "tibia.dat", "tibia.spr", "tibia.pic" };
        const int ManifestSize = 32768;
        /// <summary>
        /// Upper size bound per file, 96 MiB, also used as the download limit for a file whose
        /// listed size reaches it.
        /// </summary>
        const long FileLimit = 96L * 1024 * 1024;
        /// <summary>
        /// Compared by IsDistributionFile to decide which one-byte entries are skipped.
        /// </summary>
        const string ClosedPicHash = "6e340b9cffb37a989ca544e6bb780a2c78901d3fb33738768511a30617afa01d";
        readonly string root;
        /// <summary>
        /// Working folder for downloads, the journal and the signed list being applied; it exists
        /// on disk only while an update is pending.
        /// </summary>
        readonly string staging;
        /// <summary>
        /// Last list that was fully applied, kept in its signed form so it is verified again on
        /// every read.
        /// </summary>
        readonly string cache;
        readonly string verificationKey;
        /// <summary>
        /// Managed layout of the record FindFirstFileW fills; the field after the size words
        /// carries the reparse tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        struct FindData {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation, LastAccess, LastWrite;
            public uint SizeHigh, SizeLow, ReparseTag, Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=14)] public string AlternateName;
        }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr FindFirstFileW(string path, out FindData data);
        [DllImport("kernel32.dll")] static extern bool FindClose(IntPtr handle);

        internal Updater(string root, string key) {
            this.root = root; verificationKey = key;
            staging = Path.Combine(root, ".dorlemex-update");
            cache = Path.Combine(root, ".dorlemex-release.json");
        }
        /// <summary>
        /// Loads the RSA public key XML that is embedded as an assembly resource, which
        /// VerifyManifest then reads with FromXmlString.
        /// </summary>
        internal static string ReadPublicKey() {
            using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("dorlemex-public-key"))
            using (StreamReader r=new StreamReader(s)) return r.ReadToEnd();
        }
        internal static Uri Site(string value) {
            Uri site;
            // Accepts only an absolute HTTPS address, or plain HTTP on a loopback host, and
            // rejects user info, query and fragment.
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out site) || site.UserInfo.Length != 0 || site.Fragment.Length != 0 || site.Query.Length != 0 || (site.Scheme != Uri.UriSchemeHttps && (!site.IsLoopback || site.Scheme != Uri.UriSchemeHttp))) throw new InvalidDataException("Informe um endereço HTTPS do site ou o endereço local do Dorlemex.");
            return new Uri(site.AbsoluteUri.TrimEnd('/') + "/");
        }
        internal static Uri Feed(Uri site) { return new Uri(site, "update/dorlemex-classic-v2/"); }
        internal static Uri Downloads(Uri site) { return new Uri(site, "?subtopic=downloads"); }
        /// <summary>
        /// Lowercase hex with no separators, the same format VerifyManifest requires of sha256
        /// values, so an ordinal compare is enough.
        /// </summary>
        static string Hash(string path) {
            using (SHA256 sha=SHA256.Create()) using (FileStream file=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        static void CheckLink(string path) {
            // Paths that do not exist, or that are not reparse points, pass at once.
            if (!File.Exists(path) && !Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint)==0) return;
            FindData data; IntPtr handle=FindFirstFileW(path, out data);
            // A reparse point passes only when its masked tag equals this constant; any other tag,
            // or a failed lookup, throws.
            if (handle!=new IntPtr(-1)) { FindClose(handle); if ((data.ReparseTag & 0xFFFF0FFFu)==0x9000001Au) return; }
            throw new IOException("Há um atalho de arquivos na instalação. Escolha uma pasta comum.");
        }
        /// <summary>
        /// Returns the release only when the size, the signature, the channel, a positive revision
        /// and all file entries check out; every failure throws.
        /// </summary>
        internal Release VerifyManifest(byte[] bytes) {
            if (bytes.Length<1 || bytes.Length>ManifestSize) throw new InvalidDataException("Tamanho da lista de atualização inválido.");
            JavaScriptSerializer serializer=new JavaScriptSerializer { MaxJsonLength=ManifestSize, RecursionLimit=10 };
            // A leading byte order mark is removed because the serializer would not parse it.
            SignedDocument signed=serializer.Deserialize<SignedDocument>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            if (signed==null || string.IsNullOrEmpty(signed.payload) || string.IsNullOrEmpty(signed.signature)) throw new InvalidDataException("A atualização não possui assinatura.");
            byte[] payload=Convert.FromBase64String(signed.payload), signature=Convert.FromBase64String(signed.signature);
            // The signature covers the decoded payload bytes rather than the outer JSON, so the
            // outer text can change without breaking verification.
            using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(verificationKey); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("A assinatura da atualização do Dorlemex não confere."); }
            Release release=serializer.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // The count must equal Files.Length, and together with the uniqueness check below this
            // means every expected name appears exactly once.
            if (release==null || release.channel!=Channel || release.revision<=0 || release.files==null || release.files.Length!=Files.Length) throw new InvalidDataException("O catálogo de arquivos do cliente clássico é inválido.");
            HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseFile file in release.files) if (file==null || !Files.Contains(file.name, StringComparer.Ordinal) || !seen.Add(file.name) || file.size<=0 || file.size>FileLimit || file.sha256==null || file.sha256.Length!=64 || !file.sha256.All(c=>(c>='0' && c<='9') || (c>='a' && c<='f'))) throw new InvalidDataException("Há um arquivo inesperado na atualização.");
            return release;
        }
        /// <summary>
        /// Streams a GET into output and fails on redirects, any status other than 200, or more
        /// than limit bytes.
        /// </summary>
        static void Fetch(Uri uri, Stream output, long limit, Action<long> progress) {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
            // Redirects are off, so a 3xx never leaves the chosen site; loopback requests skip the
            // proxy.
            request.AllowAutoRedirect=false; request.Timeout=12000; request.ReadWriteTimeout=15000; request.Proxy=uri.IsLoopback ? null : request.Proxy;
            request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Reload);
            using (HttpWebResponse response=(HttpWebResponse)request.GetResponse()) {
                // An announced length above the limit is refused before any reading; when no
                // length is announced (-1), the running total below enforces the limit.
                if (response.StatusCode!=HttpStatusCode.OK || response.ContentLength>limit) throw new IOException("A resposta do site não corresponde ao arquivo solicitado.");
                using (Stream input=response.GetResponseStream()) {
                    long total=0; byte[] buffer=new byte[65536]; int count;
                    while ((count=input.Read(buffer, 0, buffer.Length))>0) {
                        total+=count; if (total>limit) throw new InvalidDataException("O arquivo recebido é maior que o previsto.");
                        output.Write(buffer, 0, count); if (progress!=null) progress(total);
                    }
                }
            }
        }
        /// <summary>
        /// False only for a one-byte entry whose hash equals ClosedPicHash and whose name is
        /// neither of the two names checked here; those entries are never downloaded, installed or
        /// checked.
        /// </summary>
        static bool IsDistributionFile(ReleaseFile file) {
            return file.name=="Dorlemex.exe" || file.name=="DorlemexActionBar.pic" || file.size!=1 || file.sha256!=ClosedPicHash;
        }
        /// <summary>
        /// A missing file returns false; a link at the path throws rather than being hashed.
        /// </summary>
        static bool Matches(string path, ReleaseFile file) {
            CheckLink(path);
            return File.Exists(path) && new FileInfo(path).Length==file.size && string.Equals(Hash(path), file.sha256, StringComparison.Ordinal);
        }
        /// <summary>
        /// Write-through and Flush(true) put the bytes on disk before later renames depend on them.
        /// </summary>
        static void WriteFile(string path, byte[] bytes) {
            using (FileStream stream=new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        }
        /// <summary>
        /// Writes the new list beside the cache first, then swaps it in, so a crash leaves either
        /// the old cache or the new one.
        /// </summary>
        void SaveCache(byte[] signed) {
            CheckLink(cache); string next=Stage("cache.next"); WriteFile(next, signed);
            if (File.Exists(cache)) File.Replace(next, cache, null); else File.Move(next, cache);
        }
        string Stage(string name) { string path=Path.Combine(staging, name); CheckLink(path); return path; }
        /// <summary>
        /// Deletes only the known staging names; File.Delete ignores missing files. If removing the
        /// folder fails, the error is swallowed only when the folder is empty or gone.
        /// </summary>
        void ClearStaging() {
            foreach (string name in Files) { File.Delete(Stage(name + ".next")); File.Delete(Stage(name + ".before")); }
            foreach (string name in new[] { "plan.txt", "plan.next", "signed.json", "cache.next", "complete.flag" }) File.Delete(Stage(name));
            try { Directory.Delete(staging); }
            catch (UnauthorizedAccessException) { if (Directory.EnumerateFileSystemEntries(staging).Any()) throw; }
            catch (IOException) { if (Directory.Exists(staging) && Directory.EnumerateFileSystemEntries(staging).Any()) throw; }
        }
        /// <summary>
        /// The presence of plan.txt marks an update that had started swapping files. With
        /// complete.flag, all files were installed and checked, so only the cache remains to save.
        /// Without it, the journal is replayed in reverse to undo the swap.
        /// </summary>
        void Recover() {
            CheckLink(staging); if (!Directory.Exists(staging)) return;
            string plan=Stage("plan.txt");
            if (File.Exists(plan)) {
                RequireGameClosed();
                // Re-verifies the staged list so the journal can only name files from a signed
                // release.
                byte[] signed=File.ReadAllBytes(Stage("signed.json")); Release release=VerifyManifest(signed);
                if (File.Exists(Stage("complete.flag"))) {
                    foreach (ReleaseFile file in release.files.Where(IsDistributionFile)) {
                        if (!Matches(Path.Combine(root, file.name), file)) throw new IOException("A instalação foi alterada antes de concluir a atualização.");
                    }
                    SaveCache(signed);
                } else foreach (string line in File.ReadAllLines(plan).Reverse()) {
                    string[] fields=line.Split('|');
                    ReleaseFile file=fields.Length==2 ? release.files.FirstOrDefault(entry => entry.name==fields[0]) : null;
                    if (file==null || (fields[1]!="0" && fields[1]!="1")) throw new IOException("Não foi possível recuperar a atualização pendente.");
                    string destination=Path.Combine(root, file.name); CheckLink(destination); string before=Stage(file.name+".before");
                    // A .before backup means an existing file was replaced, so it is put back. A
                    // "0" entry with no .next left was moved in new, so it is deleted, but only if
                    // it still matches the release.
                    if (File.Exists(before)) { if (File.Exists(destination)) File.Replace(before, destination, null); else File.Move(before, destination); }
                    else if (fields[1]=="0" && !File.Exists(Stage(file.name + ".next")) && File.Exists(destination)) {
                        if (!Matches(destination, file)) throw new IOException("Um arquivo foi alterado durante a recuperação.");
                        File.Delete(destination);
                    }
                }
            }
            ClearStaging();
        }
        void RequireGameClosed() {
            string exe=Path.Combine(root, "Dorlemex.exe");
            foreach (Process process in Process.GetProcessesByName("Dorlemex")) using (process) {
                // If the module path cannot be read, the process is treated as the installed game,
                // which blocks the update; a process that has already exited is skipped.
                string path=null; try { path=process.MainModule.FileName; }
                catch (Win32Exception) { path=exe; }
                catch (InvalidOperationException) { continue; }
                if (string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) throw new IOException("Feche o Dorlemex antes de instalar a atualização.");
            }
        }
        /// <summary>
        /// Reports status text with a percentage: 0 while querying, 4 while checking, 5 to 88 while
        /// downloading and 92 while applying.
        /// </summary>
        internal UpdateResult Run(Uri site, Action<string,int> report) {
            CheckLink(cache); string lockPath=Path.Combine(root, ".dorlemex-update.lock"); CheckLink(lockPath);
            // The lock file is opened with FileShare.None and held for the whole run, so a second
            // updater in the same folder fails here.
            using (FileStream instance=new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                Recover();
                // A cache that fails verification throws, so the update stops rather than falling
                // back to a fresh install.
                byte[] localBytes=File.Exists(cache) ? File.ReadAllBytes(cache) : null; Release localRelease=localBytes==null ? null : VerifyManifest(localBytes);
                Uri feed=Feed(site); report("Consultando o site do Dorlemex...", 0);
                byte[] bytes;
                try { using (MemoryStream release=new MemoryStream()) { Fetch(new Uri(feed, "release.json"), release, ManifestSize, null); bytes=release.ToArray(); } }
                catch (WebException) {
                    // Offline fallback: allowed only when a verified cache exists and every listed
                    // file on disk still matches it.
                    if (localRelease!=null && localRelease.files.Where(IsDistributionFile).All(file => Matches(Path.Combine(root, file.name), file))) return new UpdateResult { Revision=localRelease.revision, Offline=true };
                    throw new IOException("Site indisponível. Conecte-se ao Dorlemex e tente novamente.");
                }
                Release remote=VerifyManifest(bytes);
                // An equal revision is accepted, so the same release can repair altered files;
                // only a lower one is refused.
                if (localRelease!=null && remote.revision<localRelease.revision) throw new InvalidDataException("O site ofereceu uma versão anterior à que já está instalada.");
                report("Conferindo os arquivos do cliente...", 4);
                ReleaseFile[] planned=remote.files.Where(IsDistributionFile).Where(file => !Matches(Path.Combine(root, file.name), file)).ToArray();
                // Nothing to download and an unchanged list means no staging at all; a new list
                // with no file changes still goes through staging so that the cache gets replaced.
                if (planned.Length==0 && localBytes!=null && localBytes.SequenceEqual(bytes)) return new UpdateResult { Revision=remote.revision };
                if (planned.Length!=0) RequireGameClosed();
                Directory.CreateDirectory(staging);
                // Any failure from here on runs Recover to undo partial swaps and then rethrows. A
                // failure before plan.txt exists only clears staging.
                try {
                    // expected cannot be zero inside the loop, because the loop runs only when
                    // planned is not empty.
                    long expected=planned.Sum(file => file.size), completed=0;
                    Uri package=new Uri(feed, remote.revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/");
                    foreach (ReleaseFile file in planned) {
                        string temporary=Stage(file.name + ".next");
                        // CreateNew works because Recover has already emptied staging; it throws
                        // if a stale file is still present.
                        using (FileStream output=new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            // Example: with 200 bytes expected, 100 already completed and 50
                            // received, the progress is 5 + 150*83/200 = 67.
                            Fetch(new Uri(package, file.name), output, file.size, received => report("Baixando " + file.name + "...", 5 + (int) ((completed + received) * 83 / expected)));
                            output.Flush(true);
                        }
                        if (!Matches(temporary, file)) throw new InvalidDataException("A verificação falhou para " + file.name + ".");
                        completed += file.size;
                    }
                    // The signed list is staged before the journal so that Recover can always
                    // verify the release the journal refers to.
                    WriteFile(Stage("signed.json"), bytes);
                    IEnumerable<string> journal=planned.Select(file => file.name + "|" + (File.Exists(Path.Combine(root, file.name)) ? "1" : "0"));
                    WriteFile(Stage("plan.next"), Encoding.ASCII.GetBytes(string.Join(Environment.NewLine, journal)));
                    // The rename makes the journal appear complete or not at all; Recover ignores
                    // a leftover plan.next.
                    File.Move(Stage("plan.next"), Stage("plan.txt"));
                    report("Aplicando a atualização...", 92);
                    // Checked again because the game may have started during the download.
                    if (planned.Length!=0) RequireGameClosed();
                    foreach (ReleaseFile file in planned) {
                        string destination=Path.Combine(root, file.name); CheckLink(destination);
                        // Replace keeps the old file as .before for rollback; new files are moved
                        // in with no backup, and the journal's "0" marks them for deletion.
                        if (File.Exists(destination)) File.Replace(Stage(file.name + ".next"), destination, Stage(file.name + ".before"));
                        else File.Move(Stage(file.name + ".next"), destination);
                    }
                    if (!remote.files.Where(IsDistributionFile).All(file => Matches(Path.Combine(root, file.name), file))) throw new IOException("Os arquivos instalados não passaram na verificação final.");
                    // Written only after the final check, so Recover after a crash from here on
                    // keeps the new files and only finishes the cache.
                    WriteFile(Stage("complete.flag"), new byte[] { 1 });
                    SaveCache(bytes);
                    ClearStaging();
                } catch { Recover(); throw; }
                return new UpdateResult { Revision=remote.revision };
            }
        }
    }

    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Restricts outgoing HTTPS to TLS 1.2.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Passes a positive process id when the arguments are exactly "--from-client" and a
            // positive integer; otherwise it passes 0.
            Application.Run(new LauncherForm(args.Length==2 && args[0]=="--from-client" && int.TryParse(args[1], out int startingClientId) && startingClientId>0 ? startingClientId : 0));
        }
    }
}
