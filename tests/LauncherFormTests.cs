using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RenreTra.Tests {
    public class LauncherFormTests : LauncherTest {
        static readonly string Started = Path.Combine(Root, "dorlemex-started.txt");
        const string Ready = "Cliente atualizado e pronto para jogar.";

        [Fact]
        public void ShownFormInstallsTheRelease() {
            string release = ReleaseFolder(); Serve(release, 1);
            LauncherForm form = Show();
            Assert.Equal(Ready, Status(form)); Assert.Equal("Cliente clássico  ·  Revisão 1", Version(form)); Assert.True(Button(form, "Jogar").Enabled);
            foreach (string name in Updater.Files) Assert.Equal(File.ReadAllBytes(Path.Combine(release, name)), File.ReadAllBytes(Path.Combine(Root, name)));
        }

        [Fact]
        public void CheckButtonRepairsAnAlteredFile() {
            Serve(ReleaseFolder(), 1); LauncherForm form = Show();
            File.WriteAllText(Path.Combine(Root, "tibia.spr"), "alterado");
            Button(form, "Verificar atualização").PerformClick(); Until(() => Button(form, "Verificar atualização").Enabled);
            Assert.Equal(Ready, Status(form)); Assert.Equal("dados de tibia.spr", File.ReadAllText(Path.Combine(Root, "tibia.spr")));
        }

        [Fact]
        public void OfflineNeedsAVerifiedCacheAndMatchingFiles() {
            Process site = Serve(ReleaseFolder(), 1); Show(); Stop(site);
            LauncherForm form = Show();
            Assert.Equal("Site indisponível. A instalação local foi verificada.", Status(form)); Assert.Equal("Cliente clássico  ·  Revisão 1", Version(form)); Assert.True(Button(form, "Jogar").Enabled);
            File.AppendAllText(Path.Combine(Root, "tibia.spr"), "!");
            Assert.Equal("Site indisponível. Conecte-se ao Dorlemex e tente novamente.", Assert.Throws<IOException>(() => Run(Root)).Message);
            Assert.Throws<IOException>(() => Run(Folder()));
        }

        [Fact]
        public void PlayStartsTheGameOnlyAfterAVerifiedPass() {
            string release = ReleaseFolder();
            LauncherForm form = Show();
            Assert.Equal("Site indisponível. Conecte-se ao Dorlemex e tente novamente.", Status(form)); Assert.False(Button(form, "Jogar").Enabled);
            Serve(release, 1); Button(form, "Verificar atualização").PerformClick(); Until(() => Button(form, "Verificar atualização").Enabled);
            Button(form, "Jogar").PerformClick();
            AssertGameStarted(form);
        }
        static void AssertGameStarted(LauncherForm form) {
            Until(() => File.Exists(Started) && new FileInfo(Started).Length > 0);
            Assert.Equal("--files-verified", File.ReadAllText(Started)); Assert.True(form.IsDisposed);
        }

        [Fact]
        public void FromClientStartsTheGameOnceTheEarlierProcessHasEnded() {
            Serve(ReleaseFolder(), 1);
            using (Process earlier = Process.Start("sleep", "30")) {
                LauncherForm form = Show(earlier.Id);
                Assert.Equal("A abertura anterior do Dorlemex ainda está sendo encerrada.", Status(form)); Assert.False(Button(form, "Jogar").Enabled); Assert.False(File.Exists(Started));
                earlier.Kill();
            }
            using (Process earlier = Process.Start("sleep", "1")) {
                LauncherForm form = Show(earlier.Id);
                AssertGameStarted(form);
            }
        }

        [Fact]
        public void OpenSiteHandsTheDownloadsAddressOfTheSetting() {
            Serve(ReleaseFolder(), 1);
            // Mono tries a URL that it cannot open as a path below the current folder, so the
            // stand-in game put at that path shows which address OpenSite handed to the system.
            string folder = Folder(), page = Path.Combine(folder, "http:", new Uri(ConfigurationManager.AppSettings["site"]).Authority, "?subtopic=downloads");
            Directory.CreateDirectory(Path.GetDirectoryName(page)); File.Copy(Path.Combine(Root, "StandInGame.exe"), page);
            LauncherForm form = Show(); Environment.CurrentDirectory = folder;
            Button(form, "Abrir site").PerformClick();
            Until(() => File.Exists(Path.Combine(folder, "dorlemex-started.txt")));
        }

        [Fact]
        public void UserCloseIsRefusedWhileAPassRuns() {
            Serve(ReleaseFolder(), 1); LauncherForm form = Show();
            Button(form, "Verificar atualização").PerformClick();
            form.Close(); Assert.False(form.IsDisposed);
            Until(() => Button(form, "Verificar atualização").Enabled);
            form.Close(); Assert.True(form.IsDisposed);
        }
    }
}
