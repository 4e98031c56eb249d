/*
 * Installs an app per user from a zip embedded in this executable, either silently or behind a
 * small progress window. Main parses the quiet switch and runs Install directly, or shows a form
 * whose Shown handler runs Install on a background thread and marshals progress text and the final
 * close back to the UI thread. Install closes running copies, replaces the install folder's
 * contents, extracts the zip, adds shortcuts, writes an uninstall script and registry entry, then
 * launches the app. The exit code is 0 on success and 1 on failure in both modes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    /// <summary>
    /// Shown in the window title and written as DisplayVersion in the uninstall registry entry.
    /// </summary>
    const string Version = "1.4.2";

    [STAThread]
    static int Main(string[] args)
    {
        // Either "/quiet" or "/q", in any letter case, selects the silent path.
        bool quiet = Array.Exists(args, a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)
            || a.Equals("/q", StringComparison.OrdinalIgnoreCase));
        if (quiet)
        {
            // Quiet mode passes no progress callback and reports a failure only as the exception
            // message on standard error, with exit code 1.
            try { Install(null); return 0; }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }

        Application.EnableVisualStyles();
        var form = new Form
        {
            Text = "Jalvofen Desktop " + Version,
            Width = 460,
            Height = 210,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(11, 15, 42),
        };
        var title = new Label
        {
            Text = "Jalvofen Desktop",
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Left = 24,
            Top = 18,
        };
        var line = new Label
        {
            Text = "Inasakinisha… / Installing…",
            ForeColor = System.Drawing.Color.FromArgb(255, 201, 60),
            Font = new System.Drawing.Font("Segoe UI", 10),
            AutoSize = true,
            Left = 26,
            Top = 58,
        };
        var bar = new ProgressBar
        {
            Left = 26,
            Top = 92,
            Width = 392,
            Height = 14,
            Style = ProgressBarStyle.Marquee,
        };
        var note = new Label
        {
            Text = "Hakuna haki za admin zinazohitajika · No admin rights needed",
            ForeColor = System.Drawing.Color.FromArgb(160, 170, 210),
            Font = new System.Drawing.Font("Segoe UI", 8.5f),
            AutoSize = true,
            Left = 26,
            Top = 124,
        };
        form.Controls.AddRange(new Control[] { title, line, bar, note });

        // Set to 1 by the install thread on failure and returned once Application.Run ends.
        int code = 0;
        // The window refuses to close until the install has ended, because closing it would end the
        // process and its background install thread, leaving a half-done install behind.
        bool installing = true;
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = installing; };
        // Starting the install from Shown ensures the window is visible before work begins.
        form.Shown += delegate
        {
            new System.Threading.Thread(delegate()
            {
                try
                {
                    // Each progress message is posted to the UI thread with BeginInvoke, because
                    // the label belongs to the thread that created the form.
                    Install(delegate(string m)
                    {
                        form.BeginInvoke(new Action(delegate()
                        {
                            line.Text = m;
                        }));
                    });
                    // Clearing installing before Close lets the FormClosing handler allow the
                    // close.
                    form.BeginInvoke(new Action(delegate() { installing = false; form.Close(); }));
                }
                catch (Exception ex)
                {
                    code = 1;
                    form.BeginInvoke(new Action(delegate()
                    {
                        // The message box is shown before the form closes, so the user sees the
                        // error while the window is still up.
                        MessageBox.Show(form, "Imeshindikana kusakinisha / Installation failed:\n\n" + ex.Message,
                            "Jalvofen Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        installing = false;
                        form.Close();
                    }));
                }
            })
            { IsBackground = true }.Start();
        };
        // Blocks until the form closes, which only happens after the install thread posts its
        // close.
        Application.Run(form);
        return code;
    }

    static void Install(Action<string> say)
    {
        // A null callback becomes a no-op, so Install can call say unconditionally.
        say = say ?? delegate(string m) { };
        // A folder under the user's local application data, which is why no admin rights are
        // needed.
        string dest = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "JalvofenDesktop");
        string exe = Path.Combine(dest, "jalvofen_desktop.exe");

        say("Inafunga toleo la zamani… / Closing the old version…");
        // Running copies are killed so their files are not locked during replacement; each gets up
        // to 5 seconds to exit, and any failure is ignored.
        foreach (Process p in Process.GetProcessesByName("jalvofen_desktop"))
        {
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }

        say("Inaweka mafaili… / Copying files…");
        // The existing folder is emptied rather than deleted, so files left by an older build do
        // not linger beside the new ones.
        if (Directory.Exists(dest))
        {
            foreach (string f in Directory.GetFiles(dest)) File.Delete(f);
            foreach (string d in Directory.GetDirectories(dest)) Directory.Delete(d, true);
        }
        Directory.CreateDirectory(dest);
        // The payload is the manifest resource named "app.zip"; if it is absent, the null stream
        // makes the ZipArchive constructor throw and the install fails.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // GetFullPath resolves any ".." segments, so the containment check below sees the
                // real destination.
                string target = Path.GetFullPath(Path.Combine(dest, e.FullName.Replace('\\', '/')));
                // Entries whose resolved full path does not lie inside the install folder are
                // skipped. The separator keeps a sibling such as "JalvofenDesktopOld" out.
                if (!target.StartsWith(dest + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                // An entry ending in a separator or with an empty file name is treated as a
                // directory.
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\") || e.Name == "")
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    // Parent folders are created first because entries may arrive without their
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
            }
        }

        say("Inaweka shortcuts… / Adding shortcuts…");
        // One shortcut goes in the user's Start Menu programs folder and one on the desktop,
        // matching the two paths the uninstall script deletes.
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            "Jalvofen Desktop.lnk"), exe, dest);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Jalvofen Desktop.lnk"), exe, dest);

        string uninstall = Path.Combine(dest, "uninstall.cmd");
        // The last script line waits 2 seconds in a detached window before removing the folder,
        // because the script itself lives inside it. That cmd /c drops only the outermost quotes, so
        // the path keeps its own and may contain spaces.
        File.WriteAllText(uninstall,
            "@echo off\r\n" +
            "taskkill /F /IM jalvofen_desktop.exe >nul 2>&1\r\n" +
            "del \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Jalvofen Desktop.lnk\" >nul 2>&1\r\n" +
            "del \"%USERPROFILE%\\Desktop\\Jalvofen Desktop.lnk\" >nul 2>&1\r\n" +
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JalvofenDesktop\" /f >nul 2>&1\r\n" +
            "start \"\" /min cmd /c \"timeout /t 2 >nul & rmdir /s /q \"" + dest + "\"\"\r\n");

        // Written under the current user's hive, so the entry appears in the user's
        // installed-programs list without admin rights.
        using (RegistryKey uk = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalvofenDesktop"))
        {
            uk.SetValue("DisplayName", "Jalvofen Desktop");
            uk.SetValue("DisplayVersion", Version);
            uk.SetValue("Publisher", "Jalvofen");
            uk.SetValue("DisplayIcon", exe + ",0");
            uk.SetValue("InstallLocation", dest);
            // Quoted because the install path may contain spaces.
            uk.SetValue("UninstallString", "\"" + uninstall + "\"");
            // These DWORD flags of 1 tell Windows the entry offers no modify or repair action.
            uk.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        say("Inafungua Jalvofen Desktop… / Opening Jalvofen Desktop…");
        // Shell execute launches the installed app as a separate process that keeps running after
        // setup exits.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dest, UseShellExecute = true });
    }

    /// <summary>
    /// Creates or overwrites a .lnk file through the WScript.Shell COM object, using late-bound
    /// reflection calls because no typed interop is referenced; the icon is the target's first
    /// icon, index 0.
    /// </summary>
    static void Shortcut(string lnk, string target, string dir)
    {
        object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type shortcutType = sc.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { dir });
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Jalvofen Desktop" });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }
}
