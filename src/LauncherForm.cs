/*
 * Runs an update-and-verify pass through Updater, then lets the player start the game or open the
 * site's downloads page. A pass starts when the window is first shown and again from the check
 * button. The busy flag keeps passes from overlapping and blocks user closing while one runs. The
 * work runs on a thread-pool task, and its progress is posted back to the UI through a Progress
 * object created on the UI thread. Only a pass that finishes without an exception sets verified,
 * which gates the play button and the game launch.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenreTra {
    internal sealed class LauncherForm : Form {
        private readonly string root;
        private readonly Label status, version;
        private readonly ProgressBar progress;
        private readonly Button play, check, website;
        private readonly Bitmap painting;
        private Uri site;
        /// <summary>
        /// verified becomes true only at the end of a successful pass. busy is set for the whole of
        /// UpdateClient, including its awaited task.
        /// </summary>
        private bool verified, busy;
        /// <summary>
        /// Zero means there is no earlier process to wait for. Any other value also makes a
        /// verified pass start the game on its own.
        /// </summary>
        private readonly int startingClientId;

        internal LauncherForm(int startingClientId) {
            this.startingClientId = startingClientId;
            root = AppDomain.CurrentDomain.BaseDirectory;
            Text = "Atualização do Dorlemex";
            ClientSize = new Size(680, 385);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(22, 21, 25);
            ForeColor = Color.FromArgb(240, 236, 238);
            Font = new Font("Segoe UI", 10);
            // The image is copied into a new Bitmap, so the resource stream and the decoded image
            // can both be disposed here.
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("dorlemex-painting"))
            using (Image image = Image.FromStream(source)) painting = new Bitmap(image);
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("dorlemex-icon")) Icon = new Icon(source);

            Panel header = new Panel { Location = Point.Empty, Size = new Size(680, 245) };
            header.Paint += DrawHeader; Controls.Add(header);
            version = AddLabel(24, 263, 630, 18, "Cliente clássico");
            version.ForeColor = Color.FromArgb(177, 168, 174);
            status = AddLabel(24, 288, 632, 22, "Aguardando atualização...");
            status.AutoEllipsis = true;
            progress = new ProgressBar { Location = new Point(24, 317), Size = new Size(632, 5) };
            Controls.Add(progress);
            website = AddButton("Abrir site", 24, 104, Color.FromArgb(49, 46, 52));
            check = AddButton("Verificar atualização", 138, 155, Color.FromArgb(49, 46, 52));
            play = AddButton("Jogar", 522, 134, Color.FromArgb(143, 43, 53)); play.Enabled = false;

            website.Click += delegate { OpenSite(); };
            check.Click += async delegate { await UpdateClient(); };
            play.Click += delegate { OpenGame(); };
            Shown += async delegate { await UpdateClient(); };
            FormClosing += delegate(object sender, FormClosingEventArgs args) {
                // Only user-initiated closes are cancelled during a pass. A close while busy is
                // false goes through.
                if (busy && args.CloseReason == CloseReason.UserClosing) args.Cancel = true;
            };
        }

        private Label AddLabel(int x, int y, int width, int height, string text) {
            Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height) };
            Controls.Add(label);
            return label;
        }
        private Button AddButton(string label, int x, int width, Color color) {
            Button button = new Button { Text = label, Location = new Point(x, 340), Size = new Size(width, 30), FlatStyle = FlatStyle.Flat, ForeColor = Color.WhiteSmoke, BackColor = color };
            button.FlatAppearance.BorderColor = Color.FromArgb(75, 67, 73); Controls.Add(button); return button;
        }

        private void DrawHeader(object sender, PaintEventArgs e) {
            Rectangle area = ((Control)sender).ClientRectangle;
            // The crop keeps the header's aspect ratio at the painting's full width, centred
            // vertically. For example, a painting 1360 wide and 900 tall in a 680×245 area gives h
            // = 1360*245/680 = 490 and y = (900-490)/2 = 205. A painting shorter than h clamps y
            // to 0.
            int h = painting.Width * area.Height / area.Width, y = Math.Max(0, (painting.Height - h) / 2);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(painting, area, new Rectangle(0, y, painting.Width, h), GraphicsUnit.Pixel);
            // At 90 degrees the fade runs from transparent at the top to the opaque form
            // background at the bottom, blending the painting into the controls below.
            using (LinearGradientBrush fade = new LinearGradientBrush(area, Color.FromArgb(0, BackColor), BackColor, 90))
                e.Graphics.FillRectangle(fade, area);
            using (Font title = new Font("Georgia", 37, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush titleColor = new SolidBrush(ForeColor))
            using (SolidBrush accentColor = new SolidBrush(Color.FromArgb(185, 57, 66))) {
                e.Graphics.DrawString("DORLEMEX", title, titleColor, 225, 43);
                e.Graphics.FillRectangle(accentColor, 298, 94, 84, 2); }
        }

        private Uri ReadSite() { return Updater.Site(ConfigurationManager.AppSettings["site"] ?? Updater.DefaultSite); }

        protected override void Dispose(bool disposing) { if (disposing && painting != null) painting.Dispose(); base.Dispose(disposing); }

        private async Task UpdateClient() {
            // The early return stops the Shown event and the check button from starting
            // overlapping passes. The flags are reset before the first await.
            if (busy) return; busy = true; verified = false; play.Enabled = false; check.Enabled = false;
            try {
                site = ReadSite();
                Updater updater = new Updater(root, Updater.ReadPublicKey());
                // The percent is clamped because ProgressBar.Value throws outside its default 0 to
                // 100 range.
                IProgress<Tuple<string, int>> updates = new Progress<Tuple<string, int>>(item => { status.Text = item.Item1; progress.Value = Math.Max(0, Math.Min(100, item.Item2)); });
                UpdateResult result = await Task.Run(delegate {
                    // This waits up to 5 s for the earlier process. GetProcessById throws
                    // ArgumentException when that process no longer runs, so that case is ignored.
                    // A timeout throws IOException, which ends the pass as a failure.
                    if (startingClientId != 0) {
                        try {
                            using (Process previous = Process.GetProcessById(startingClientId))
                                if (!previous.WaitForExit(5000)) throw new IOException("A abertura anterior do Dorlemex ainda está sendo encerrada.");
                        } catch (ArgumentException) { }
                    }
                    // The callback runs on the worker thread. Report hands each update to the UI
                    // thread.
                    return updater.Run(site, (text, percent) => updates.Report(Tuple.Create(text, percent)));
                });
                version.Text = "Cliente clássico  ·  Revisão " + result.Revision;
                status.Text = result.Offline ? "Site indisponível. A instalação local foi verificada." : "Cliente atualizado e pronto para jogar.";
                progress.Value = 100; verified = true;
            } catch (Exception error) { status.Text = error.Message; progress.Value = 0; }
            finally { busy = false; check.Enabled = true; play.Enabled = verified; }
            // This runs after finally has cleared busy, so the Close inside OpenGame is not
            // cancelled by the FormClosing handler.
            if (verified && startingClientId != 0) OpenGame();
        }
        /// <summary>
        /// If no pass has set site yet, the site is read directly. Errors are shown in the status
        /// label.
        /// </summary>
        private void OpenSite() { try { Process.Start(Updater.Downloads(site ?? ReadSite()).AbsoluteUri); } catch (Exception error) { status.Text = error.Message; } }
        private void OpenGame() {
            if (!verified) return;
            // The form closes only if the process starts. A start failure keeps the window open
            // and shows the message.
            try { Process.Start(new ProcessStartInfo(Path.Combine(root, "Dorlemex.exe")) { WorkingDirectory = root, Arguments = "--files-verified" }); Close(); }
            catch (Exception error) { status.Text = error.Message; }
        }
    }
}
