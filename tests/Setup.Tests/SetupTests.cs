using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// alertdialog.exe and CustomAction.dll run as processes (the installer host for the
// latter) under Xvfb, with the stubs/windows stand-ins set up by tests/run.sh; message boxes are
// answered with xdotool.
public class SetupTests : IDisposable
{
    const string Dialog = "Norroro MS Outlook Extension";
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    // Capitals in the folder: the certificate's path must reach the custom action as given.
    readonly string temp = Path.Combine(Path.GetTempPath(), "Setup-Tests-" + Guid.NewGuid().ToString("N"));
    readonly string cert;
    readonly List<Process> started = new List<Process>();

    public SetupTests()
    {
        Directory.CreateDirectory(temp);
        cert = Path.Combine(temp, "norroro.cer");
        Run("makecert", "-n \"CN=Norroro Corporation\" " + cert).WaitForExit();
    }

    public void Dispose()
    {
        foreach (Process process in started)
            if (!process.HasExited)
                process.Kill();
        Directory.Delete(temp, true);
    }

    Process Run(string file, string args, string config = null, string registry = null)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (config != null)
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        if (registry != null)
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        started.Add(Process.Start(info));
        return started[started.Count - 1];
    }

    Process Host(string args, string config = null, string registry = null)
    {
        return Run("mono", Path.Combine(Dir, "InstallerHost.exe") + " " + Path.Combine(Dir, "CustomAction.dll") + " " + args, config, registry);
    }

    // Opens an X window of the class and title that the code looks for.
    Process Open(string cls, string title)
    {
        Process window = Run("xterm", "-class \"" + cls + "\" -title \"" + title + "\"");
        Assert.True(Run("xdotool", "search --sync --onlyvisible --name \"^" + title + "$\"").WaitForExit(20000));
        return window;
    }

    // True when a message box button of that name is showing.
    bool Shown(string button)
    {
        Process search = Run("xdotool", "search --onlyvisible --name ^" + button + "$");
        search.WaitForExit();
        return search.ExitCode == 0;
    }

    // Clicks the message box button of that name once it shows.
    void Click(string button)
    {
        Assert.True(Run("xdotool", "search --sync --onlyvisible --name ^" + button + "$ mousemove 0 0 sleep 0.3 mousemove --window %1 5 5 sleep 0.2 click 1").WaitForExit(30000), button + " not shown");
    }

    // Clicks the OK of a notice, again while its box stays, so that no box is left to the next test.
    void Dismiss()
    {
        Click("OK");
        for (int i = 0; i < 10 && Shown("OK"); i++)
            Run("xdotool", "search --onlyvisible --name ^OK$ mousemove --window %1 5 5 sleep 0.2 click 1 sleep 0.5").WaitForExit(10000);
        Assert.False(Shown("OK"));
    }

    static string[] Store(string config)
    {
        string dir = Path.Combine(config, ".mono/certs/AddressBook");
        return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
    }

    [Fact]
    public void NoticeWaitsForTheDialogThenTellsOfTheRemoval()
    {
        Process window = Open("#32770", Dialog);
        Process notice = Run("mono", Path.Combine(Dir, "alertdialog.exe"));
        Assert.False(notice.WaitForExit(3000));
        Assert.False(Shown("OK"));
        window.Kill();
        Dismiss();
        Assert.True(notice.WaitForExit(10000));
    }

    [Fact]
    public void InstallAddsTheCertificateThroughRundll32()
    {
        string config = Path.Combine(temp, "config");
        Process host = Host("spcfile=" + cert, config);
        Click("OK");
        Assert.True(host.WaitForExit(30000));
        Assert.Equal(0, host.ExitCode);
        string[] store = Store(config);
        Assert.Single(store);
        Assert.Contains("Norroro Corporation", new System.Security.Cryptography.X509Certificates.X509Certificate(store[0]).Subject);
    }

    [Fact]
    public void InstallLeavesAPresentCertificateAlone()
    {
        string config = Path.Combine(temp, "config");
        Run("certmgr", "-add -c AddressBook " + cert, config).WaitForExit();
        DateTime written = File.GetLastWriteTimeUtc(Store(config)[0]);
        Process host = Host("spcfile=" + cert, config);
        Assert.True(host.WaitForExit(20000), "a message box was shown");
        Assert.Equal(0, host.ExitCode);
        Assert.Equal(written, File.GetLastWriteTimeUtc(Store(config)[0]));
    }

    [Fact]
    public void OutlookOpenAndCancelAbortsTheInstall()
    {
        string config = Path.Combine(temp, "config");
        Open("rctrl_renwnd32", "Inbox");
        Process host = Host("spcfile=" + cert, config);
        Click("Cancel");
        Assert.True(host.WaitForExit(20000));
        Assert.Equal(1, host.ExitCode);
        Assert.Contains("InstallException: Setup will exit because Microsoft Outlook is still open.", host.StandardError.ReadToEnd());
        Assert.Empty(Store(config));
    }

    [Fact]
    public void UninstallStartsTheNoticeFromTemp()
    {
        string copy = Path.Combine((string)Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\Session Manager\Environment").GetValue("TEMP"), "alertdialog.exe");
        File.Delete(copy);
        Process window = Open("#32770", Dialog);
        Process host = Host("/u");
        Assert.True(host.WaitForExit(20000));
        Assert.Equal(0, host.ExitCode);
        Assert.True(File.Exists(copy));
        Thread.Sleep(3000); // the started copy finds the dialog and waits for it
        window.Kill();
        Dismiss();
    }

    [Fact]
    public void UninstallWithoutTempFailsWithInstallException()
    {
        Process host = Host("/u", null, temp);
        Assert.True(host.WaitForExit(20000));
        Assert.Equal(1, host.ExitCode);
        Assert.Contains("Uninstall failed: InstallException", host.StandardError.ReadToEnd());
    }
}
