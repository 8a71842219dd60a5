/*
 * Tests the setup window by loading the Installer type through reflection, showing its form and
 * driving it through its controls. The helpers treat the single TextBox as the folder box, the
 * last Button as the install button and the first Label as the status line, so the tests depend on
 * that control order. An install runs asynchronously: a test clicks install, then pumps messages
 * until the button is enabled again before checking status, files and button text. Each test uses
 * a GUID-named temp path and deletes any file or folder it created at its end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives the real setup window; needs a display (xvfb-run) and stubs/ first on PATH, as in the README.
public class InstallerTests {
    /// <summary>
    /// Resolved by assembly-qualified name, so the Installer assembly must be loadable or Open
    /// fails in every test.
    /// </summary>
    static readonly Type installer = Type.GetType("Installer, Installer");

    static Form Open() {
        // The install continues on the UI thread through this context once msiexec has exited.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The true argument lets a non-public parameterless constructor be used.
        Form form = (Form)Activator.CreateInstance(installer, true);
        form.Show();
        return form;
    }

    static Button Click(Form form, string folder) {
        form.Controls.OfType<TextBox>().Single().Text = folder;
        Button install = form.Controls.OfType<Button>().Last();
        install.PerformClick();
        return install;
    }

    static void Wait(Button install) {
        // Up to 3000 rounds of 10 ms, about 30 seconds; DoEvents lets the posted continuation run,
        // and a timeout returns silently so the assertions fail instead.
        for (int i = 0; !install.Enabled && i < 3000; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static string Status(Form form) { return form.Controls.OfType<Label>().First().Text; }

    /// <summary>
    /// Only builds a unique path; nothing is created on disk.
    /// </summary>
    static string NewFolder() { return Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid()); }

    [Fact]
    public void WindowOpensWithDefaultFolder() {
        using (Form form = Open()) {
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Common", "VST3"), form.Controls.OfType<TextBox>().Single().Text);
            Assert.Equal("Install Foundation", form.Controls.OfType<Button>().Last().Text);
        }
    }

    [Fact]
    public void PreviewWritesPngOfClientSize() {
        string file = NewFolder() + ".png";
        // Runs the installer assembly as a separate process under mono in preview mode and waits
        // for it to write the image.
        using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + installer.Assembly.Location + "\" --preview \"" + file + "\"") { UseShellExecute = false })) process.WaitForExit();
        using (Form form = Open()) using (Image image = Image.FromFile(file)) {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
            Assert.Equal(form.ClientSize, image.Size);
        }
        File.Delete(file);
    }

    [Fact]
    public void InstallPutsPluginIntoFolderThenDoneCloses() {
        string folder = NewFolder();
        using (Form form = Open()) {
            Button install = Click(form, folder);
            // Closing during the install must leave the form undisposed, as the IsDisposed check
            // below confirms.
            form.Close();
            Wait(install);
            Assert.False(form.IsDisposed);
            Assert.Equal("Foundation installed. You can now open your DAW.", Status(form));
            Assert.True(Directory.Exists(Path.Combine(folder, "Foundation.vst3")));
            Assert.Equal("Done", install.Text);
            Assert.All(form.Controls.OfType<Control>().Where(c => c is TextBox || c.Text == "Browse"), c => Assert.False(c.Enabled));
            // No temporary working directories may remain after a successful install.
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "Lantarix-*"));
            install.PerformClick();
            Assert.True(form.IsDisposed);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RelativeFolderIsRefused() {
        using (Form form = Open()) {
            // No Wait is needed because the relative path is rejected before any install starts.
            Click(form, "relative");
            Assert.Equal("Choose a valid absolute folder path.", Status(form));
            Assert.False(Directory.Exists("relative"));
            Assert.Equal("Install Foundation", form.Controls.OfType<Button>().Last().Text);
        }
    }

    [Fact]
    public void UnwritableFolderReportsCodeAndAllowsRetry() {
        string file = NewFolder();
        File.WriteAllText(file, "");
        using (Form form = Open()) {
            // A folder beneath an existing file cannot be created, so the install fails.
            Button install = Click(form, Path.Combine(file, "VST3"));
            Wait(install);
            // The code is whatever the msiexec stub on PATH exits with.
            Assert.Equal("Windows Installer returned 82.", Status(form));
            Assert.Equal("Retry installation", install.Text);
            Assert.All(form.Controls.OfType<Control>(), c => Assert.True(c.Enabled));
        }
        File.Delete(file);
    }
}
