/*
 * These tests run the real uninstaller in a throwaway temp folder. The constructor builds a fake
 * install, and Start launches the copied executable with the desktop, temp directory and ComSpec
 * redirected under that folder, so every side effect stays visible to the assertions. Click,
 * Window and Xdotool drive the dialogs through xdotool. WaitFor polls, because windows and
 * deletions appear only after some delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Each test runs the built Uninstall.exe as a user does: copied into an install folder and started with mono.
public sealed class UninstallTests : IDisposable
{
    private static readonly string DialogTitle = UninstallProduct.Name + " のアンインストール";
    /// <summary>
    /// Each instance gets a fresh GUID. xUnit creates a new instance per test, so tests never share
    /// a folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "UninstallTests-" + Guid.NewGuid().ToString("N"));
    private readonly string folder;

    public UninstallTests()
    {
        folder = Path.Combine(root, "install");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(root, "Desktop"));
        // These three files plus the copied Uninstall.exe give the four files that the dialog test
        // expects to survive a cancel.
        foreach (string name in new string[] { "app.ps1", "README.md", "起動.bat" })
        {
            File.WriteAllText(Path.Combine(folder, name), name);
        }

        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe"), Path.Combine(folder, "Uninstall.exe"));
    }

    public void Dispose()
    {
        // The delete is recursive, so it removes whatever a test left behind, including the
        // registry-free desktop and menu folders.
        Directory.Delete(root, true);
    }

    [Fact]
    public void CleanupRemovesTheProductAndKeepsTheUsersFiles()
    {
        string userFile = Path.Combine(folder, "検索結果.csv");
        File.WriteAllText(userFile, "");
        string menu = Path.Combine(root, "Programs", UninstallProduct.Name);
        Directory.CreateDirectory(menu);
        string desktopShortcut = Path.Combine(root, "Desktop", UninstallProduct.Name + ".lnk");
        foreach (string shortcut in new string[] { Path.Combine(menu, UninstallProduct.Name + ".lnk"), Path.Combine(menu, "アンインストール.lnk"), desktopShortcut })
        {
            File.WriteAllText(shortcut, "");
        }

        // The key is created only so the test can check that cleanup deletes it. Close releases
        // the handle before the child process runs.
        Registry.CurrentUser.CreateSubKey(UninstallProduct.UninstallKey).Close();

        // The folder is quoted because the temp path may contain spaces.
        Process cleanup = Start("--cleanup \"" + folder + "\"");
        cleanup.WaitForExit();

        Assert.Equal(0, cleanup.ExitCode);
        // Only the user's file may remain. The product files and the executable itself must be
        // gone.
        Assert.Equal(new string[] { userFile }, Directory.GetFileSystemEntries(folder));
        Assert.False(Directory.Exists(menu));
        Assert.False(File.Exists(desktopShortcut));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallProduct.UninstallKey));
    }

    [Fact]
    public void DialogKeepsEverythingUntilConfirmedThenItsCopyRemovesTheFolder()
    {
        Process dialog = Start("");
        Click(DialogTitle, "key Escape");
        Assert.True(dialog.WaitForExit(10000));

        dialog = Start("");
        Click("アンインストール", "");
        // Answering No in the confirmation leaves the main dialog open. The wait on the next line
        // makes sure the confirmation has closed before the cancel button is clicked.
        Click("No", "");
        WaitFor(delegate { return Window(UninstallProduct.Name) == null; });
        Click("キャンセル", "");
        Assert.True(dialog.WaitForExit(10000));
        // Nothing was removed, and no copy of the executable was left in TMPDIR, which is root.
        Assert.Equal(4, Directory.GetFiles(folder).Length);
        Assert.Empty(Directory.GetFiles(root, "*.exe"));

        dialog = Start("");
        Click(DialogTitle, "key Return");
        Click(UninstallProduct.Name, "key Return");
        Assert.True(dialog.WaitForExit(10000));
        // The process exits before its copy finishes removing the folder, so both conditions are
        // polled.
        WaitFor(delegate { return !Directory.Exists(folder); });
        WaitFor(delegate { return Directory.GetFiles(root, "*.exe").Length == 0; });
    }

    private Process Start(string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "Uninstall.exe") + "\" " + arguments);
        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = root;
        startInfo.EnvironmentVariables["XDG_DESKTOP_DIR"] = Path.Combine(root, "Desktop");
        startInfo.EnvironmentVariables["TMPDIR"] = root;
        // This resolves four levels up from the test binaries to a stub command.
        startInfo.EnvironmentVariables["ComSpec"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cmd"));
        return Process.Start(startInfo);
    }

    // Clicks the window with that title, which gives it the keyboard, then presses the keys, if any.
    private static void Click(string title, string keys)
    {
        string window = null;
        WaitFor(delegate { return (window = Window(title)) != null; });
        // The click lands 5 pixels inside the window. With empty keys, the window is only clicked.
        Xdotool("mousemove --window " + window + " 5 5 click 1 " + keys);
    }

    // xdotool's search --name does not match these Japanese titles, so the visible windows' titles are read and matched here.
    private static string Window(string title)
    {
        string[] windows = Xdotool("search --onlyvisible --name .");
        string[] titles = Xdotool("search --onlyvisible --name . getwindowname %@");
        int index = Array.IndexOf(titles, title);
        // The two searches are separate runs. If the window list changed between them, the lengths
        // differ and null makes WaitFor retry.
        return index >= 0 && windows.Length == titles.Length ? windows[index] : null;
    }

    private static string[] Xdotool(string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("xdotool", arguments);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        using (Process xdotool = Process.Start(startInfo))
        {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            // RemoveEmptyEntries drops the empty piece after the trailing newline.
            return output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private static void WaitFor(Func<bool> condition)
    {
        // The condition may fail 100 times, with 200 ms sleeps, so a test gives up after about 20
        // seconds.
        for (int i = 0; !condition(); i++)
        {
            Assert.True(i < 100);
            Thread.Sleep(200);
        }
    }
}
