using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace RenreTra.Tests {
    public class UpdaterTests : LauncherTest {
        [Theory]
        [InlineData("https://dorlemex.example", "https://dorlemex.example/")]
        [InlineData(" http://127.0.0.1:8080/jogo ", "http://127.0.0.1:8080/jogo/")]
        public void SiteAcceptsHttpsAndLoopbackHttp(string value, string site) { Assert.Equal(site, Updater.Site(value).AbsoluteUri); }

        [Theory]
        [InlineData("http://dorlemex.example/")]
        [InlineData("https://jogador:senha@dorlemex.example/")]
        [InlineData("https://dorlemex.example/?subtopic=downloads")]
        [InlineData("https://dorlemex.example/#downloads")]
        [InlineData("dorlemex.example")]
        [InlineData("ftp://127.0.0.1/")]
        public void SiteRefusesOtherAddresses(string value) {
            Assert.Equal("Informe um endereço HTTPS do site ou o endereço local do Dorlemex.", Assert.Throws<InvalidDataException>(() => Updater.Site(value)).Message);
        }

        [Fact]
        public void NewerRevisionSwapsInOnlyTheChangedFile() {
            string release = ReleaseFolder(), root = Folder(), cache = Path.Combine(root, ".dorlemex-release.json");
            Process site = Serve(release, 1); Run(root); Stop(site);
            File.WriteAllText(Path.Combine(release, "tibia.dat"), "revisão 2"); Serve(release, 2);
            List<string> reports = new List<string>();
            Assert.Equal(2, Run(root, reports).Revision);
            Assert.Equal(new[] { "Baixando tibia.dat..." }, reports.Where(text => text.StartsWith("Baixando")).Distinct());
            Assert.Equal("revisão 2", File.ReadAllText(Path.Combine(root, "tibia.dat")));
            Assert.Equal(2, new Updater(root, Updater.ReadPublicKey()).VerifyManifest(File.ReadAllBytes(cache)).revision);
            // An unchanged release is not staged at all, so even the cache is left untouched.
            string installed = Snapshot(root);
            File.SetLastWriteTimeUtc(cache, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Assert.Equal(2, Run(root).Revision);
            Assert.Equal(installed, Snapshot(root)); Assert.Equal(2001, File.GetLastWriteTimeUtc(cache).Year);
        }

        [Fact]
        public void RefusedUpdatesLeaveTheFolderAsItWas() {
            string release = ReleaseFolder(), root = Folder(), fresh = Folder();
            Process site = Serve(release, 2); Run(root); string installed = Snapshot(root);
            Assert.Equal("A assinatura da atualização do Dorlemex não confere.", Assert.Throws<InvalidDataException>(() => Run(fresh, key: new RSACryptoServiceProvider(2048).ToXmlString(false))).Message);
            Assert.Equal(new[] { Path.Combine(fresh, ".dorlemex-update.lock") }, Directory.GetFileSystemEntries(fresh));
            // Run takes the lock with FileShare.None, so even a holder that shares it keeps Run out.
            using (new FileStream(Path.Combine(root, ".dorlemex-update.lock"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) Assert.Throws<IOException>(() => Run(root));
            Assert.Equal(installed, Snapshot(root));
            Stop(site); site = Serve(release, 1);
            Assert.Equal("O site ofereceu uma versão anterior à que já está instalada.", Assert.Throws<InvalidDataException>(() => Run(root)).Message);
            Assert.Equal(installed, Snapshot(root));
            // Revision 3 changes two files; the second is altered on the site after its list is
            // signed, so the first is already staged when the second fails its check.
            Stop(site); File.WriteAllText(Path.Combine(release, "tibia.dat"), "revisão 3"); File.WriteAllText(Path.Combine(release, "tibia.spr"), "revisão 3");
            Serve(release, 3); File.WriteAllText(Path.Combine(release, "tibia.spr"), "revisão X");
            Assert.Equal("A verificação falhou para tibia.spr.", Assert.Throws<InvalidDataException>(() => Run(root)).Message);
            Assert.Equal(installed, Snapshot(root));
        }

        [Fact]
        public void ReleaseListsThatBreakTheRulesAreRefused() {
            Updater updater = new Updater(Folder(), Updater.ReadPublicKey());
            Func<Release> valid = () => new Release { revision = 1, channel = Updater.Channel, files = Updater.Files.Select(name => new ReleaseFile { name = name, size = 4, sha256 = new string('a', 64) }).ToArray() };
            Assert.Equal(1, updater.VerifyManifest(Sign(valid())).revision);
            Action<Release>[] changes = {
                release => release.channel = "dorlemex-classic-v1",
                release => release.files = release.files.Skip(1).ToArray(),
                release => release.files = release.files.Concat(new[] { new ReleaseFile { name = "extra.dll", size = 4, sha256 = new string('a', 64) } }).ToArray(),
                release => release.files[1].name = release.files[0].name,
                release => release.files[0].size = 0,
                release => release.files[0].sha256 = new string('A', 64),
            };
            foreach (Action<Release> change in changes) {
                Release release = valid(); change(release);
                Assert.Throws<InvalidDataException>(() => updater.VerifyManifest(Sign(release)));
            }
        }

        static byte[] Sign(Release release) {
            JavaScriptSerializer json = new JavaScriptSerializer(); byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(release));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(Path.Combine(Root, "site-private-key.xml")));
                return Encoding.UTF8.GetBytes(json.Serialize(new SignedDocument { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) }));
            }
        }

        [Fact]
        public void RecoverUndoesAnUnfinishedSwapAndFinishesACompleteOne() {
            string release = ReleaseFolder("DorlemexBrand.pic"), old = Folder(), done = Folder();
            Process site = Serve(release, 1); Run(old); Stop(site);
            File.WriteAllText(Path.Combine(release, "tibia.dat"), "revisão 2"); File.WriteAllText(Path.Combine(release, "DorlemexBrand.pic"), "quadro aberto");
            site = Serve(release, 2); Run(done); Stop(site);
            string installed = Snapshot(old), staging = Path.Combine(old, ".dorlemex-update");
            // The swap to revision 2 as a crash leaves it: tibia.dat replaced with its old bytes
            // kept as .before, DorlemexBrand.pic moved in new, the site out of reach.
            Action<bool> crash = complete => {
                Directory.CreateDirectory(staging);
                File.Copy(Path.Combine(done, ".dorlemex-release.json"), Path.Combine(staging, "signed.json"));
                File.WriteAllLines(Path.Combine(staging, "plan.txt"), new[] { "tibia.dat|1", "DorlemexBrand.pic|0" });
                File.Move(Path.Combine(old, "tibia.dat"), Path.Combine(staging, "tibia.dat.before"));
                foreach (string name in new[] { "tibia.dat", "DorlemexBrand.pic" }) File.Copy(Path.Combine(done, name), Path.Combine(old, name));
                if (complete) File.WriteAllBytes(Path.Combine(staging, "complete.flag"), new byte[] { 1 });
            };
            crash(false);
            Assert.Equal(1, Run(old).Revision);
            Assert.Equal(installed, Snapshot(old));
            crash(true);
            Assert.Equal(2, Run(old).Revision);
            Assert.Equal(Snapshot(done), Snapshot(old));
        }

        [Fact]
        public void ClosedPicturesAreSkippedButForTheTwoKeptNames() {
            string root = Folder(); Serve(ReleaseFolder("DorlemexBrand.pic", "DorlemexActionBar.pic", "Dorlemex.exe"), 1);
            Run(root);
            Assert.False(File.Exists(Path.Combine(root, "DorlemexBrand.pic")));
            Assert.Equal(new byte[1], File.ReadAllBytes(Path.Combine(root, "DorlemexActionBar.pic")));
            Assert.Equal(new byte[1], File.ReadAllBytes(Path.Combine(root, "Dorlemex.exe")));
            File.WriteAllText(Path.Combine(root, "DorlemexBrand.pic"), "alterado"); File.WriteAllText(Path.Combine(root, "DorlemexActionBar.pic"), "alterado");
            List<string> reports = new List<string>(); Run(root, reports);
            Assert.Equal(new[] { "Baixando DorlemexActionBar.pic..." }, reports.Where(text => text.StartsWith("Baixando")).Distinct());
            Assert.Equal("alterado", File.ReadAllText(Path.Combine(root, "DorlemexBrand.pic")));
        }
    }
}
