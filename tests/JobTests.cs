/*
 * Runs the real Launcher.exe as a process for each job and judges the outcome by what it leaves
 * behind: the files under the data folder, the update server's request log, and the line the
 * started shell appends to shell.log. Each test takes a fresh data folder from Harness.NewFolder,
 * so no installed or cached state carries over between tests. UpdateServer instances all bind
 * Harness.Port and are created and disposed in turn, one at a time. ReadCachedPackage and
 * HashMatches are then called by reflection to inspect the cache the launcher wrote.
 */
using System.IO;
using Xunit;

/// <summary>The launcher's jobs, each through the real Launcher.exe started as a process.</summary>
public class JobTests
{
    /// <summary>
    /// Builds the folder a version is expected to be installed in, for example data/LMU
    /// Trainer/app/1.0.0.
    /// </summary>
    private static string App(string data, string version)
    {
        return Path.Combine(data, "LMU Trainer", "app", version);
    }

    /// <summary>
    /// FreePort stops its listener before returning, so this URL names a port on which these tests
    /// run no server, and every request the launcher makes to it fails.
    /// </summary>
    private static string Offline()
    {
        return "https://localhost:" + Harness.FreePort();
    }

    [Fact]
    public void FirstInstallDownloadsCachesInstallsAndStartsTheShell()
    {
        string data = Harness.NewFolder();
        using (var server = new UpdateServer("1.0.0"))
        {
            // The shell writes its BaseDirectory, a space, then its joined arguments. With no
            // flags that is the bin folder with its trailing separator followed by one space,
            // hence the "/ ".
            Assert.Equal(Path.Combine(App(data, "1.0.0"), "desktop", "bin") + "/ ", Harness.RunToShell(data, Harness.Server));
            Assert.Contains("GET /package.zip", server.Log);
        }
        Assert.True(File.Exists(Path.Combine(App(data, "1.0.0"), ".installed")));
        object cached = Harness.Call(null, "ReadCachedPackage", Path.Combine(data, "LMU Trainer", "packages"));
        Assert.Equal("1.0.0", Harness.Member(cached, "Version"));
        // Confirms that the cached zip still matches the hash recorded alongside it.
        Assert.True((bool)Harness.Call(null, "HashMatches", Harness.Member(cached, "Path"), Harness.Member(cached, "Sha256")));
    }

    [Fact]
    public void UpdateInstallsANewerVersionAndRemovesTheOlder()
    {
        string data = Harness.NewFolder();
        using (new UpdateServer("1.0.0"))
            Harness.RunToShell(data, Harness.Server);
        // The first server has been disposed, so this one takes the same port and offers 1.1.0 in
        // its place.
        using (var server = new UpdateServer("1.1.0"))
        {
            Assert.StartsWith(App(data, "1.1.0"), Harness.RunToShell(data, Harness.Server));
            Assert.Contains("GET /package.zip", server.Log);
            Assert.False(Directory.Exists(App(data, "1.0.0")));

            // The same version again downloads nothing, even with its cached copy gone.
            foreach (string zip in Directory.GetFiles(Path.Combine(data, "LMU Trainer", "packages"), "*.zip"))
                File.Delete(zip);
            // Snapshots the log so that only the requests made by the next run are checked,
            // through Substring(log.Length).
            string log = server.Log;
            Assert.StartsWith(App(data, "1.1.0"), Harness.RunToShell(data, Harness.Server));
            Assert.DoesNotContain("GET /package.zip", server.Log.Substring(log.Length));
        }
    }

    [Fact]
    public void OfflineStartsTheNewestInstalledOrAVerifiedCachedPackage()
    {
        string data = Harness.NewFolder();
        using (new UpdateServer("1.0.0"))
            Harness.RunToShell(data, Harness.Server);

        // Copies the 1.0.0 install, marker file included, under other version names. The expected
        // choice, 2.1.0, needs a numeric per-component order: 1.10.0 ranks above 1.9.0 but below
        // 2.1.0.
        foreach (string version in new[] { "1.10.0", "2.1.0", "1.9.0" })
            Harness.Run("cp", "-a \"" + App(data, "1.0.0") + "\" \"" + App(data, version) + "\"");
        Assert.StartsWith(App(data, "2.1.0"), Harness.RunToShell(data, Offline()));

        // With nothing installed, the verified cached package is installed and started.
        Directory.Delete(Path.Combine(data, "LMU Trainer", "app"), true);
        Assert.StartsWith(App(data, "1.0.0"), Harness.RunToShell(data, Offline()));
        Assert.True(File.Exists(Path.Combine(App(data, "1.0.0"), ".installed")));

        // A cached zip changed after it was recorded is not used: the launch ends in the error dialog.
        Directory.Delete(Path.Combine(data, "LMU Trainer", "app"), true);
        foreach (string zip in Directory.GetFiles(Path.Combine(data, "LMU Trainer", "packages"), "*.zip"))
            File.AppendAllText(zip, "changed");
        // True means the launcher exited while Return was being sent to its dialog, within about a
        // minute.
        Assert.True(Harness.EndsWithReturn(Harness.Start(data, Harness.Home, Offline())));
        Assert.False(Directory.Exists(App(data, "1.0.0")));
    }

    [Fact]
    public void WithNothingInstalledNothingCachedAndNoServerTheErrorDialogEndsTheLaunch()
    {
        string data = Harness.NewFolder();
        Assert.True(Harness.EndsWithReturn(Harness.Start(data, Harness.Home, Offline())));
        // The app and packages folders are expected to exist and be empty, so the failed launch
        // created them but filled neither.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, "LMU Trainer", "app")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(data, "LMU Trainer", "packages")));
    }

    [Fact]
    public void ReinstallInstallsTheSameVersionAgainAndDemoReachesTheShell()
    {
        string data = Harness.NewFolder();
        using (new UpdateServer("1.0.0"))
        {
            Harness.RunToShell(data, Harness.Server);
            // A file the package does not contain. Its absence after the reinstall shows that the
            // version folder was replaced rather than extracted over.
            string stray = Path.Combine(App(data, "1.0.0"), "stray");
            File.WriteAllText(stray, "");
            // The shell's line should end with --demo, so that flag is passed through to the shell
            // and --reinstall is not.
            Assert.EndsWith(" --demo", Harness.RunToShell(data, Harness.Server, "--reinstall", "--demo"));
            Assert.False(File.Exists(stray));
            Assert.True(File.Exists(Path.Combine(App(data, "1.0.0"), ".installed")));
        }
    }

    [Fact]
    public void WithoutWebView2ThePromptsOkEndsTheLauncherBeforeAnythingIsDone()
    {
        string data = Harness.NewFolder();
        using (var server = new UpdateServer("1.0.0"))
        {
            // A new empty folder as HOME has no Mono registry holding the WebView2 value that
            // Harness sets, so the launcher finds no WebView2.
            Assert.True(Harness.EndsWithReturn(Harness.Start(data, Harness.NewFolder(), Harness.Server)));
            // An empty log means not even the manifest was requested.
            Assert.Equal("", server.Log);
        }
        Assert.False(Directory.Exists(Path.Combine(data, "LMU Trainer")));
    }
}
