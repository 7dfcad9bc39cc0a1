/*
 * Removes an installed program's files, shortcuts and per-user uninstall registry entry by running
 * the same executable twice. Started without arguments, it shows a confirmation dialog. On
 * confirmation it copies itself to the temp folder, starts that copy with "--cleanup" and the
 * install folder, and closes. The copy waits, deletes a fixed list of files, the shortcuts, the
 * registry key and the folder if it is empty. It then has cmd delete the copy itself after a
 * pause, because a running executable's file cannot be deleted while it runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class UninstallProduct
{
    internal const string Name = "かんたんファイル検索・置換";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrimenixFileSearchReplace";
    /// <summary>
    /// The install folder is the folder of the running executable, so this only gives the right
    /// folder in the installed copy; that is why the folder is passed to the temp helper as an
    /// argument.
    /// </summary>
    internal static string InstallDirectory
    {
        get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
    }
}

internal sealed class UninstallForm : Form
{
    internal UninstallForm()
    {
        Text = UninstallProduct.Name + " のアンインストール";
        ClientSize = new Size(500, 205);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Yu Gothic UI", 10F);

        Label title = new Label();
        title.Text = UninstallProduct.Name + " を削除します。";
        title.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
        title.AutoSize = true;
        title.Location = new Point(20, 24);
        Controls.Add(title);

        Label detail = new Label();
        detail.Text = "設定・履歴・検索結果の保存ファイルは削除しません。";
        detail.AutoSize = true;
        detail.Location = new Point(22, 75);
        Controls.Add(detail);

        Button uninstall = new Button();
        uninstall.Text = "アンインストール";
        uninstall.Location = new Point(245, 145);
        uninstall.Size = new Size(130, 34);
        uninstall.Click += delegate { StartCleanup(); };
        Controls.Add(uninstall);

        Button cancel = new Button();
        cancel.Text = "キャンセル";
        cancel.Location = new Point(385, 145);
        cancel.Size = new Size(95, 34);
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Click += delegate { Close(); };
        Controls.Add(cancel);

        AcceptButton = uninstall;
        CancelButton = cancel;
    }

    private void StartCleanup()
    {
        DialogResult result = MessageBox.Show(this, "アンインストールを実行しますか？", UninstallProduct.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            return;
        }

        // A new GUID for each run keeps the name unique, since File.Copy without overwrite throws
        // if the target already exists.
        string helper = Path.Combine(Path.GetTempPath(), "BrimenixFileSearchReplace-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, helper);
        // The folder is quoted so a path with spaces stays one argument; Main only enters helper
        // mode on exactly two arguments.
        ProcessStartInfo startInfo = new ProcessStartInfo(helper, "--cleanup \"" + UninstallProduct.InstallDirectory + "\"");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Process.Start(startInfo);
        // Closing lets this process exit, so the installed Uninstall.exe is no longer in use when
        // the helper deletes it.
        Close();
    }

    internal static int Cleanup(string directory)
    {
        // The pause gives the original process time to exit after Close before its file is
        // deleted.
        Thread.Sleep(1200);
        // Only these named files are removed; any other files in the folder stay, so the later
        // empty-folder step leaves the folder in place.
        string[] names = new string[] { "app.ps1", "README.md", "起動.bat", "Uninstall.exe" };
        foreach (string name in names)
        {
            string path = Path.Combine(directory, name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        string shortcutDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", UninstallProduct.Name);
        TryDelete(Path.Combine(shortcutDirectory, UninstallProduct.Name + ".lnk"));
        TryDelete(Path.Combine(shortcutDirectory, "アンインストール.lnk"));
        TryDeleteEmptyDirectory(shortcutDirectory);

        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), UninstallProduct.Name + ".lnk");
        TryDelete(desktopShortcut);

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallProduct.UninstallKey, true))
        {
            if (key != null)
            {
                // The key is opened only to check that it exists and is closed before
                // DeleteSubKeyTree; the false argument makes a missing key no error.
                key.Close();
                Registry.CurrentUser.DeleteSubKeyTree(UninstallProduct.UninstallKey, false);
            }
        }

        TryDeleteEmptyDirectory(directory);

        // Pinging localhost three times waits about two seconds, letting this helper return and
        // exit before del removes its own file.
        string cleanup = "/C ping 127.0.0.1 -n 3 >nul & del /f /q \"" + Assembly.GetExecutingAssembly().Location + "\"";
        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec"), cleanup);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(startInfo);
        }
        catch
        {
        }

        // Returned from Main as the helper process's exit code.
        return 0;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            // Only an empty folder is removed, so files unknown to the uninstaller keep the folder
            // and its contents.
            if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
            {
                Directory.Delete(path);
            }
        }
        catch
        {
        }
    }
}

internal static class Uninstaller
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Any other argument list, including none, opens the dialog instead.
        if (args.Length == 2 && args[0] == "--cleanup")
        {
            return UninstallForm.Cleanup(args[1]);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UninstallForm());
        return 0;
    }
}
