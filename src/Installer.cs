using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

// One zero-dependency .NET Framework program; custom GUI, no PowerShell.
internal class Installer : Form {
    private readonly Button install = new Button();
    private readonly Label status = new Label();
    private readonly TextBox folderPath = new TextBox();
    private readonly Button browse = new Button();
    static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

Installer() {
    Text = "Foundation Setup";
    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    using (Graphics probe = CreateGraphics()) {
        float dpi = probe.DpiX;
        // At 144 DPI the side is 610*144/96 = 915, and with a working area 1080 high the cap is
        // 1000, so side = 915; 1254 is an absolute ceiling.
        int side = Math.Min(1254, Math.Min((int)Math.Round(610 * dpi / 96), Math.Min(Screen.PrimaryScreen.WorkingArea.Height - 80, Screen.PrimaryScreen.WorkingArea.Width - 24)));
        // Maps a design coordinate to pixels; with side 915, toPixels(164) = round(164*1.5) = 246.
        Func<int, int> toPixels = v => (int)Math.Round(v * side / 610.0);
        // Scaling is done by toPixels already, so automatic scaling would apply it twice.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(side, side);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // A Bitmap built on a stream needs that stream to stay open, so it is copied before the
        // resource stream is disposed.
        using (Stream art = Resource("art.png")) using (Bitmap b = new Bitmap(art)) BackgroundImage = new Bitmap(b);
        BackgroundImageLayout = ImageLayout.Stretch;
        status.Text = "LANTARIX   ·   Windows VST3";
        status.ForeColor = Color.WhiteSmoke;
        status.BackColor = Color.Transparent;
        status.TextAlign = ContentAlignment.MiddleCenter;
        status.SetBounds(12, toPixels(8), side - 24, toPixels(30));
        Controls.Add(status);

        install.Text = "Install Foundation";
        install.BackColor = Color.FromArgb(33, 33, 32);
        install.ForeColor = Color.White;
        install.FlatStyle = FlatStyle.Flat;
        Label folderLabel = new Label() { Text = "VST3 install folder", BackColor = Color.Transparent, ForeColor = Color.WhiteSmoke, TextAlign = ContentAlignment.MiddleCenter };
        folderLabel.SetBounds(0, toPixels(44), side, toPixels(22));
        Controls.Add(folderLabel);
        folderPath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3");
        folderPath.AccessibleName = folderLabel.Text;
        folderPath.SetBounds(toPixels(76), toPixels(71), toPixels(360), toPixels(24));
        Controls.Add(folderPath);
        browse.Text = "Browse";
        browse.SetBounds(toPixels(442), toPixels(69), toPixels(90), toPixels(27));
        Controls.Add(browse);
        browse.Click += (sender, e) => {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                dialog.Description = "Choose the folder to contain Foundation.vst3";
                // Only an existing folder is preselected in the dialog.
                if (Directory.Exists(folderPath.Text)) dialog.SelectedPath = folderPath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) folderPath.Text = dialog.SelectedPath;
            }
        };
        install.SetBounds((side - toPixels(164)) / 2, toPixels(111), toPixels(164), toPixels(36));
        Controls.Add(install);
        install.Click += async (sender, e) => {
            // After a success the button reads "Done" and closes the form instead of installing
            // again.
            if (complete) { Close(); return; }
            await Install();
        };
    }
    // Closing is refused while msiexec is running.
    FormClosing += (sender, e) => e.Cancel = busy;
    AcceptButton = install;
}

private bool busy;
private bool complete;

async Task Install() {
    string destination = folderPath.Text.Trim();
    try {
        // Rejects empty, relative or non-canonical paths, such as ones with ".." segments, and
        // quotes that would break the quoted msiexec argument; GetFullPath throwing on a malformed
        // path lands in the same message.
        if (destination.Length == 0 || !Path.IsPathRooted(destination) || destination != Path.GetFullPath(destination) || destination.Contains("\"")) throw new ArgumentException();
        // A trailing backslash right before the closing quote would escape that quote on the
        // command line; a drive root like "D:\" becomes "D:" and then "D:/", so it stays rooted.
        destination = destination.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (destination.EndsWith(":")) destination += "/";
    } catch (Exception) { status.Text = "Choose a valid absolute folder path."; return; }
    busy = true;
    browse.Enabled = false;
    folderPath.Enabled = false;
    install.Enabled = false;
    status.Text = "Installing Foundation…";
    // A GUID name keeps separate runs from sharing a folder.
    string temporary = Path.Combine(Path.GetTempPath(), "Lantarix-" + Guid.NewGuid());
    string package = Path.Combine(temporary, "Foundation.msi");
    int code;
    try {
        try {
            Directory.CreateDirectory(temporary);
            using (Stream source = Resource("Foundation.msi"))
            using (FileStream file = File.Create(package)) source.CopyTo(file);
            // The wait runs on a pool thread so the window keeps painting; the await returns to
            // the UI thread.
            code = await Task.Run(() =>
            {
                var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    "/i \"" + package + "\" VST3ROOT=\"" + destination + "\" /qn /norestart") { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(info)) { process.WaitForExit(); return process.ExitCode; }
            });
            // Exit code 3010 means success with a restart needed, and 1638 means another version
            // is already installed.
            complete = code == 0 || code == 3010;
            status.Text = code == 3010 ? "Installed. Restart Windows to finish." : complete ? "Foundation installed. You can now open your DAW." : code == 1638 ? "Foundation already has a conflicting installer version. Use the latest setup." : "Windows Installer returned " + code + ".";
        } catch (Exception error) { status.Text = error.Message; }
    } finally {
        // Directory.Delete is not recursive, so the package goes first; IO failures here are
        // ignored so they do not replace the reported result.
        try { if (File.Exists(package)) File.Delete(package); if (Directory.Exists(temporary)) Directory.Delete(temporary); }
        catch (IOException) { }
        busy = false;
        // After a failure the folder can be changed before a retry.
        browse.Enabled = folderPath.Enabled = !complete;
        install.Enabled = true;
        install.Text = complete ? "Done" : "Retry installation";
    }
}

[STAThread]
static void Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    using (Installer installer = new Installer()) {
        // Preview mode renders the form to a PNG at args[1] without running a message loop.
        if (args.Length == 2 && args[0] == "--preview") {
            // Let every child control create its native window, then render it.
            installer.CreateControl();
            using (Bitmap image = new Bitmap(installer.ClientSize.Width, installer.ClientSize.Height))
            {
                // The background is stretched over the whole client area, just as it is on screen.
                using (Graphics g = Graphics.FromImage(image)) g.DrawImage(installer.BackgroundImage, installer.ClientRectangle);
                foreach (Control child in installer.Controls)
                    using (Bitmap layer = new Bitmap(child.Width, child.Height)) {
                        // Each child is drawn to its own bitmap and placed at its location over
                        // the background.
                        child.DrawToBitmap(layer, child.ClientRectangle);
                        using (Graphics g = Graphics.FromImage(image)) g.DrawImageUnscaled(layer, child.Location);
                    }
                image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            }
        } else Application.Run(installer);
    }
}

}
