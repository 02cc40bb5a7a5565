/*
 * Calls Launcher.exe's private members directly through Harness.Call, which rethrows the member's
 * own exception, so Assert.Throws sees InvalidDataException or InvalidOperationException rather
 * than TargetInvocationException. Each case changes a single input (a manifest member, a cached
 * file, a zip entry or the shell executable) and then checks the exception type, a fragment of its
 * message, and what is left on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

/// <summary>The checks behind the refused packages and the shell errors, through Launcher.exe's own members.</summary>
public class RefusalTests
{
    [Fact]
    public void DownloadPackageRefusesForeignUrlsAndBodiesThatDoNotMatch()
    {
        using (new UpdateServer("1.0.0"))
        {
            object launcher = Harness.NewLauncher();
            // Static, and it asks the server that the Harness static constructor named through
            // LMU_TRAINER_UPDATE_SERVER before Launcher.exe was loaded.
            object manifest = Harness.Call(null, "FetchManifest");
            long size = (long)Harness.Member(manifest, "PackageSizeBytes");
            string cache = Harness.NewFolder();
            string target = Path.Combine(cache, "package.zip");
            object[] refused =
            {
                "PackageUrl", "https://127.0.0.1:" + Harness.Port + "/package.zip", "invalid package URL",
                "PackageUrl", "http://localhost:" + Harness.Port + "/package.zip", "invalid package URL",
                "PackageSizeBytes", size - 1, "larger than its manifest",
                "PackageSizeBytes", size + 1, "incomplete",
                "PackageSha256", new string('0', 64), "SHA-256"
            };
            for (int i = 0; i < refused.Length; i += 3)
            {
                // Swap returns the old value and the loop restores it afterwards, so each case
                // differs from the valid manifest in exactly one member.
                object kept = Harness.Swap(manifest, (string)refused[i], refused[i + 1]);
                var error = Assert.Throws<InvalidDataException>(() => Harness.Call(launcher, "DownloadPackage", manifest, target));
                Assert.Contains((string)refused[i + 2], error.Message);
                // No file, not even a partial download, may remain in the cache after a refusal.
                Assert.Empty(Directory.GetFiles(cache));
                Harness.Swap(manifest, (string)refused[i], kept);
            }
        }
    }

    [Fact]
    public void ACachedPackageThatNoLongerMatchesItsHashIsDownloadedAgain()
    {
        using (var server = new UpdateServer("1.0.0"))
        {
            string hash = (string)Harness.Member(Harness.Call(null, "FetchManifest"), "PackageSha256");
            string data = Harness.NewFolder();
            string cache = Directory.CreateDirectory(Path.Combine(data, "LMU Trainer", "packages")).FullName;
            // Puts a file with the wrong content under the exact cache name for this hash,
            // LMU-Trainer-package-<hash>.zip.
            string target = Path.Combine(cache, "LMU-Trainer-package-" + hash + ".zip");
            File.WriteAllText(target, "damaged");
            Harness.RunToShell(data, Harness.Server);
            Assert.Contains("GET /package.zip", server.Log);
            // After the run the damaged file has been replaced by a matching download at the same
            // path, and the cache pointer names it.
            Assert.True((bool)Harness.Call(null, "HashMatches", target, hash));
            Assert.Equal(target, Harness.Member(Harness.Call(null, "ReadCachedPackage", cache), "Path"));
        }
    }

    [Fact]
    public void InstallRefusesEntriesOutsideTheInstallFolder()
    {
        string folder = Harness.NewFolder();
        string zip = Path.Combine(folder, "package.zip");
        // The ../x entry would resolve to folder/app/x, one level above the app/1.0.0 install
        // root.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntry("desktop/");
            archive.CreateEntry("../x");
        }
        string installRoot = Path.Combine(folder, "app", "1.0.0");
        var error = Assert.Throws<InvalidOperationException>(() => Harness.Call(Harness.NewLauncher(), "Install", zip, installRoot, Path.Combine(installRoot, ".installed")));
        Assert.Contains("outside the install folder", error.Message);
        // The app folder must exist yet stay empty: the refused install leaves not even the
        // version folder behind.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "app")));

        // A directory entry only makes its folder.
        using (ZipArchive archive = ZipFile.OpenRead(zip))
            Harness.Call(null, "ExtractEntry", archive.Entries[0], installRoot);
        // ExtractEntry is static and is handed the install root directly, without going through
        // Install.
        Assert.True(Directory.Exists(Path.Combine(installRoot, "desktop")));
    }

    [Fact]
    public void StartShellRefusesAMissingShellAndOneThatStopsAtOnce()
    {
        string installRoot = Harness.NewFolder();
        object launcher = Harness.NewLauncher();
        // The empty folder has no desktop/bin/LMU Trainer.exe. The same folder is passed for both
        // arguments.
        Assert.Throws<FileNotFoundException>(() => Harness.Call(launcher, "StartShell", installRoot, installRoot));

        string shell = Path.Combine(Directory.CreateDirectory(Path.Combine(installRoot, "desktop", "bin")).FullName, "LMU Trainer.exe");
        // WriteAllText does not set the execute bit, hence the chmod below. The script exits with
        // 3 immediately, and the expected message names that code.
        File.WriteAllText(shell, "#!/bin/sh\nexit 3\n");
        Harness.Run("chmod", "+x \"" + shell + "\"");
        var error = Assert.Throws<InvalidOperationException>(() => Harness.Call(launcher, "StartShell", installRoot, installRoot));
        Assert.Contains("exit code 3", error.Message);
    }
}
