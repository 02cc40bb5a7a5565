/*
 * Runs a small window that, once shown, checks for the WebView2 runtime, asks the update server
 * for a client manifest and chooses between a fresh download, a cached package or the version
 * already installed under the local application data folder. A package is used only after its
 * SHA-256 matches. It is then extracted into a staging folder, marked with an ".installed" file
 * and moved into an app folder named after its version. Older version folders are then removed,
 * and the installed executable is started with the data folder passed through an environment
 * variable. Later runs read back the shared state: the cache pointer file, the ".installed"
 * markers and the version-named folders.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

// Small bootstrapper: fetches the latest client manifest, downloads and caches
// the package, verifies the SHA-256, installs it and launches that manifest's
// application shell.

internal sealed class Launcher : Form
{
    /// <summary>
    /// ReadVersion reads this embedded resource. If it is missing or not a safe version string,
    /// start-up fails with the error dialog.
    /// </summary>
    private const string VersionResource = "LmuTrainer.version.txt";
    private const string WebView2DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
    /// <summary>
    /// Read once when the type is initialized. Both the manifest address and the only host allowed
    /// for package downloads are derived from this value.
    /// </summary>
    private static readonly string UpdateServerUrl = Environment.GetEnvironmentVariable("LMU_TRAINER_UPDATE_SERVER") ?? "https://updates.example";

    private readonly Label _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Only forwarded to the shell as its "--demo" argument.
    /// </summary>
    private readonly bool _demo;
    /// <summary>
    /// Makes ShouldInstall accept the version that is already installed, and makes RunAsync delete
    /// that version's folder before installing it again.
    /// </summary>
    private readonly bool _reinstall;

    [STAThread]
    private static int Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Always returns 0 once the form closes, whether start-up succeeded or not; failures are
        // reported in a message box instead.
        Application.Run(new Launcher(arguments));
        return 0;
    }

    private Launcher(string[] arguments)
    {
        // Flags are matched case-insensitively anywhere in the argument list, so "--DEMO" also
        // counts.
        _demo = HasFlag(arguments, "--demo");
        _reinstall = HasFlag(arguments, "--reinstall");

        Text = "LMU Trainer";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(430, 132);
        BackColor = Color.FromArgb(12, 15, 18);
        ForeColor = Color.FromArgb(244, 246, 247);
        Font = new Font("Segoe UI", 9F);

        var title = new Label
        {
            Text = "LMU Trainer",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold)
        };
        title.SetBounds(24, 20, 380, 30);
        Controls.Add(title);

        _status = new Label
        {
            Text = "Starting…",
            ForeColor = Color.FromArgb(132, 144, 153)
        };
        _status.SetBounds(26, 54, 380, 34);
        Controls.Add(_status);

        _progress = new ProgressBar
        {
            Style = ProgressBarStyle.Continuous,
            Maximum = 100
        };
        _progress.SetBounds(26, 94, 378, 10);
        Controls.Add(_progress);

        // Work starts only after the form is first shown, so the status label and progress bar are
        // visible. Code between awaits in RunAsync resumes on the UI thread, which is why it can
        // call SetStatus directly.
        Shown += async delegate { await RunAsync(); };
    }

    private static bool HasFlag(string[] arguments, string flag)
    {
        foreach (string argument in arguments)
        {
            if (string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private async Task RunAsync()
    {
        try
        {
            // A missing runtime stops start-up only when the user picks the download page; Cancel
            // carries on.
            if (!IsWebView2Installed())
            {
                if (!ConfirmMissingWebView2())
                {
                    Close();
                    return;
                }
            }

            string bootstrapVersion = ReadVersion();
            string localData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LMU Trainer");
            string appRoot = Path.Combine(localData, "app");
            string dataRoot = Path.Combine(localData, "data");
            string packageCache = Path.Combine(localData, "packages");
            Directory.CreateDirectory(appRoot);
            Directory.CreateDirectory(dataRoot);
            Directory.CreateDirectory(packageCache);

            // Computed before any network call, so an offline start can still launch this version.
            // It is null when no complete install exists.
            string installedVersion = FindNewestInstalledVersion(appRoot);

            ClientManifest remoteManifest = null;
            try
            {
                SetStatus("Checking for the latest LMU Trainer…", 2);
                // FetchManifest blocks on the network, so it runs on a worker thread. Any failure
                // leaves remoteManifest null, which sends control to the cache branch.
                remoteManifest = await Task.Run(delegate { return FetchManifest(); });
            }
            catch
            {
                // The update API must not block offline launch. A previously
                // verified package is reused below when one is available.
            }

            CachedPackage package = null;
            // A well-formed remote manifest wins when its version should be installed. For
            // example, with 1.2.0 installed, a 1.3.0 manifest triggers a download. A 1.2.0
            // manifest without --reinstall falls to the cache branch, which also declines the same
            // version, so the installed 1.2.0 is launched.
            if (IsValidPackage(remoteManifest) && ShouldInstall(remoteManifest.Version, installedVersion, _reinstall))
            {
                package = await EnsureRemotePackageAsync(packageCache, remoteManifest);
            }
            else
            {
                CachedPackage cached = ReadCachedPackage(packageCache);
                // The cached zip is hashed again before use, because the pointer file records only
                // what was verified when it was written.
                if (cached != null && ShouldInstall(cached.Version, installedVersion, _reinstall) && HashMatches(cached.Path, cached.Sha256))
                    package = cached;
            }

            if (package != null)
            {
                string installRoot = Path.Combine(appRoot, package.Version);
                string marker = Path.Combine(installRoot, ".installed");
                // Deleting the folder removes its marker, so the check below runs the extraction
                // again.
                if (_reinstall && Directory.Exists(installRoot))
                {
                    SetStatus("Removing the previous installation…", 90);
                    await Task.Run(delegate { DeleteDirectory(installRoot); });
                }

                // The marker is written only after a complete extraction. If it is present, this
                // version folder is finished and installation is skipped.
                if (!File.Exists(marker))
                {
                    SetStatus("Installing LMU Trainer " + package.Version + "…", 91);
                    await Task.Run(delegate { Install(package.Path, installRoot, marker); });
                }

                installedVersion = package.Version;
            }

            // Reached when no verified package was found and no complete install exists on disk.
            if (string.IsNullOrEmpty(installedVersion))
            {
                throw new InvalidOperationException("LMU Trainer needs an internet connection for its first installation. The update server could not be reached and no verified package is cached yet." + Environment.NewLine + Environment.NewLine + "Bootstrap version: " + bootstrapVersion);
            }

            string installed = Path.Combine(appRoot, installedVersion);
            SetStatus("Starting LMU Trainer " + installedVersion + "…", 100);
            // Runs before the shell starts. Every folder except the one named installedVersion is
            // deleted, so that name must match the folder being launched.
            await Task.Run(delegate { RemoveOldVersions(appRoot, installedVersion); });
            StartShell(installed, dataRoot);
            Close();
        }
        catch (Exception exception)
        {
            // Every failure in the steps above ends here: progress is hidden, the status turns
            // red, the exception message is shown and the window closes.
            _progress.Visible = false;
            _status.ForeColor = Color.FromArgb(255, 78, 78);
            SetStatus("LMU Trainer could not be started.", 0);
            MessageBox.Show(this, exception.Message, "LMU Trainer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Must run on the UI thread; worker-thread callers post it with BeginInvoke.
    /// </summary>
    private void SetStatus(string message, int percent)
    {
        _status.Text = message;
        // Clamped because ProgressBar.Value throws outside 0 to Maximum.
        _progress.Value = Math.Max(0, Math.Min(100, percent));
        // Lets the label repaint while the UI thread is busy with synchronous steps.
        Application.DoEvents();
    }

    private static string ReadVersion()
    {
        // The stamp is used only in the first-installation error message.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(VersionResource))
        {
            if (stream == null)
                throw new InvalidOperationException("This bootstrapper has no version stamp.");

            using (var reader = new StreamReader(stream))
            {
                string value = reader.ReadToEnd().Trim();
                if (!IsSafeVersion(value))
                    throw new InvalidOperationException("This bootstrapper has an invalid version stamp.");
                return value;
            }
        }
    }

    private static ClientManifest FetchManifest()
    {
        // Adds TLS 1.2 to the process-wide protocol set without removing the ones already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(UpdateServerUrl + "/api/client");
        request.Method = "GET";
        // Proxy is null, so requests go direct, and redirects are not followed. A response that
        // GetResponse returns with any status other than 200 becomes a WebException.
        request.Proxy = null;
        request.Timeout = 5000;
        request.ReadWriteTimeout = 5000;
        request.AllowAutoRedirect = false;
        request.UserAgent = "LMU-Trainer-Bootstrapper";

        using (var response = (HttpWebResponse)request.GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK)
                throw new WebException("The update server returned " + (int)response.StatusCode + ".");

            using (Stream stream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(ClientManifest));
                // Null if the stream does not deserialize into a ClientManifest. A null manifest
                // fails IsValidPackage, so RunAsync falls back to the cache.
                return serializer.ReadObject(stream) as ClientManifest;
            }
        }
    }

    private async Task<CachedPackage> EnsureRemotePackageAsync(string cacheRoot, ClientManifest manifest)
    {
        // The hash is lowercased so the cache file name does not depend on the manifest's casing.
        // Because the name embeds the hash, packages with different contents never share a path,
        // and an existing file with a matching hash skips the download.
        string expectedHash = manifest.PackageSha256.ToLowerInvariant();
        string target = Path.Combine(cacheRoot, "LMU-Trainer-package-" + expectedHash + ".zip");

        if (!File.Exists(target) || !HashMatches(target, expectedHash))
        {
            await Task.Run(delegate { DownloadPackage(manifest, target); });
        }

        // Checked here too, so that both the already-cached path and the download path end with a
        // verified file.
        if (!HashMatches(target, expectedHash))
            throw new InvalidDataException("The downloaded package failed checksum verification.");

        var package = new CachedPackage
        {
            Version = manifest.Version,
            SizeBytes = manifest.PackageSizeBytes,
            Sha256 = expectedHash,
            Path = target
        };
        // The pointer is written only after verification. ReadCachedPackage uses it on later
        // starts when the manifest cannot be used.
        WriteCachedPackage(cacheRoot, package);
        return package;
    }

    private void DownloadPackage(ClientManifest manifest, string target)
    {
        var server = new Uri(UpdateServerUrl + "/");
        Uri packageUri;
        if (!Uri.TryCreate(server, manifest.PackageUrl, out packageUri) ||
            packageUri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(packageUri.Authority, server.Authority, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update manifest contains an invalid package URL.");
        }

        // The part file gets eight hex characters from a new GUID. CreateNew below throws rather
        // than overwrite a file with that name.
        string temporaryTarget = target + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(packageUri);
            request.Method = "GET";
            request.Proxy = null;
            request.Timeout = 10000;
            request.ReadWriteTimeout = 30000;
            request.AllowAutoRedirect = false;
            request.UserAgent = "LMU-Trainer-Bootstrapper";

            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream remote = response.GetResponseStream())
            using (var local = new FileStream(temporaryTarget, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("The package download returned " + (int)response.StatusCode + ".");

                var buffer = new byte[131072];
                long written = 0;
                int count;
                while ((count = remote.Read(buffer, 0, buffer.Length)) > 0)
                {
                    local.Write(buffer, 0, count);
                    written += count;
                    // Maps downloaded bytes onto 5 to 89 percent. For example, 50 of 100 MB gives
                    // 5 + 42 = 47. The cap keeps it below the install range that starts at 90. The
                    // size is positive per IsValidPackage, and the product is computed as a long.
                    int progress = (int)Math.Min(89, 5 + (written * 84 / manifest.PackageSizeBytes));
                    // This runs on a worker thread, so the update is posted to the UI thread.
                    // Errors from posting, such as a form that is already closing, are ignored so
                    // the download continues.
                    try { BeginInvoke(new Action(delegate { SetStatus("Downloading LMU Trainer " + manifest.Version + "…", progress); })); } catch { }
                    // Stops as soon as more bytes arrive than the manifest declared, instead of
                    // reading the whole stream.
                    if (written > manifest.PackageSizeBytes)
                        throw new InvalidDataException("The downloaded package is larger than its manifest.");
                }

                // A short stream is rejected before hashing.
                if (written != manifest.PackageSizeBytes)
                    throw new InvalidDataException("The downloaded package is incomplete.");
            }

            if (!HashMatches(temporaryTarget, manifest.PackageSha256))
                throw new InvalidDataException("The downloaded package did not match its SHA-256 checksum.");

            // The part file takes the final name only after the size and hash checks pass, so this
            // method never leaves unverified data at the target path.
            if (File.Exists(target))
                File.Delete(target);
            File.Move(temporaryTarget, target);
        }
        finally
        {
            // Removes the part file after any failure. After a successful move it no longer
            // exists, so nothing is deleted.
            try
            {
                if (File.Exists(temporaryTarget))
                    File.Delete(temporaryTarget);
            }
            catch
            {
            }
        }
    }

    private static bool IsValidPackage(ClientManifest manifest)
    {
        // Every field used later is checked here. The size limit 262144000 is 250 × 1024 × 1024
        // bytes, and the version must also be safe to use as a folder name.
        return manifest != null &&
               manifest.Available &&
               IsSafeVersion(manifest.Version) &&
               manifest.PackageSizeBytes > 0 &&
               manifest.PackageSizeBytes <= 262144000 &&
               IsSha256(manifest.PackageSha256) &&
               !string.IsNullOrEmpty(manifest.PackageUrl);
    }

    /// <summary>
    /// Anything installs when nothing is installed. The same version (compared case-insensitively)
    /// installs only with --reinstall. Otherwise the candidate must be newer; for example, "1.3.0"
    /// over "1.2.9" is true and "1.2.0" over "1.2.1" is false.
    /// </summary>
    private static bool ShouldInstall(string candidate, string installed, bool reinstall)
    {
        if (string.IsNullOrEmpty(installed))
            return true;
        if (string.Equals(candidate, installed, StringComparison.OrdinalIgnoreCase))
            return reinstall;
        return IsNewerVersion(candidate, installed);
    }

    /// <summary>
    /// The file holds three lines: version, size and lowercase hash, in UTF-8 without a byte order
    /// mark. Content is fully written to current.tmp before it replaces current.txt.
    /// </summary>
    private static void WriteCachedPackage(string cacheRoot, CachedPackage package)
    {
        string temporary = Path.Combine(cacheRoot, "current.tmp");
        string pointer = Path.Combine(cacheRoot, "current.txt");
        File.WriteAllText(temporary, package.Version + "\n" + package.SizeBytes + "\n" + package.Sha256, new UTF8Encoding(false));
        if (File.Exists(pointer))
            File.Delete(pointer);
        File.Move(temporary, pointer);
    }

    /// <summary>
    /// Any read or parse error, a bad line or a missing zip yields null. The hash itself is not
    /// checked here; RunAsync checks it before use.
    /// </summary>
    private static CachedPackage ReadCachedPackage(string cacheRoot)
    {
        try
        {
            string[] lines = File.ReadAllLines(Path.Combine(cacheRoot, "current.txt"));
            long size;
            if (lines.Length < 3 || !IsSafeVersion(lines[0]) || !long.TryParse(lines[1], out size) || size <= 0 || !IsSha256(lines[2]))
                return null;

            string hash = lines[2].ToLowerInvariant();
            string path = Path.Combine(cacheRoot, "LMU-Trainer-package-" + hash + ".zip");
            if (!File.Exists(path))
                return null;

            return new CachedPackage { Version = lines[0], SizeBytes = size, Sha256 = hash, Path = path };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A folder counts only if its name is a safe version and it holds both the marker and the
    /// shell executable. If listing fails, whatever was found before the error is returned,
    /// possibly null.
    /// </summary>
    private static string FindNewestInstalledVersion(string appRoot)
    {
        string newest = null;
        try
        {
            foreach (string directory in Directory.GetDirectories(appRoot))
            {
                string name = Path.GetFileName(directory);
                if (!IsSafeVersion(name))
                    continue;

                if (File.Exists(Path.Combine(directory, ".installed")) &&
                    File.Exists(Path.Combine(directory, "desktop", "bin", "LMU Trainer.exe")))
                {
                    if (newest == null || IsNewerVersion(name, newest))
                        newest = name;
                }
            }
        }
        catch
        {
        }

        return newest;
    }

    private void Install(string packagePath, string installRoot, string marker)
    {
        // The staging folder sits beside the final folder under the same parent, so the
        // Directory.Move below stays within that parent.
        string staging = installRoot + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Directory.CreateDirectory(staging);

        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                int total = archive.Entries.Count;
                int done = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    ExtractEntry(entry, staging);
                    done++;
                    // Spreads the extraction over 91 to 99 percent. For example, after 5 of 10
                    // entries the value is 91 + 40 / 10 = 95. An empty archive reports 99.
                    int percent = total == 0 ? 99 : 91 + done * 8 / total;
                    // Keeps the current status text and only moves the bar; the call is posted
                    // because this runs on a worker thread.
                    try { BeginInvoke(new Action(delegate { SetStatus(_status.Text, percent); })); } catch { }
                }
            }

            // The marker is written last, so it exists only in a finished extraction and moves
            // together with the folder.
            File.WriteAllText(Path.Combine(staging, ".installed"), DateTime.UtcNow.ToString("o"));

            // An existing install folder is replaced only after extraction has succeeded.
            if (Directory.Exists(installRoot))
                DeleteDirectory(installRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(installRoot));
            Directory.Move(staging, installRoot);
        }
        catch
        {
            // The half-built staging folder is removed and the original exception is rethrown to
            // RunAsync.
            DeleteDirectory(staging);
            throw;
        }

        // Confirms the move actually produced the marker the caller checks for.
        if (!File.Exists(marker))
            throw new InvalidOperationException("The application package could not be installed.");
    }

    private static void ExtractEntry(ZipArchiveEntry entry, string destinationRoot)
    {
        // Resolves the entry against the root and requires the result to stay inside it; for
        // example, "../x.dll" resolves outside the root and throws. The check relies on
        // destinationRoot being a full path, as the staging path is.
        string destination = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
        string rootWithSeparator = destinationRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The package contains an entry outside the install folder.");

        // An empty Name marks a directory entry, whose full name ends in a separator.
        if (string.IsNullOrEmpty(entry.Name))
        {
            Directory.CreateDirectory(destination);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Overwrite is true, so a repeated entry name replaces the earlier file instead of
        // throwing.
        entry.ExtractToFile(destination, true);
    }

    /// <summary>
    /// Hex is built in lowercase and compared case-insensitively. Any I/O error returns false, so a
    /// missing file counts as a mismatch, and EnsureRemotePackageAsync treats that as a reason to
    /// download.
    /// </summary>
    private static bool HashMatches(string filePath, string expected)
    {
        try
        {
            using (var sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(stream);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                    builder.Append(value.ToString("x2"));
                return string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSha256(string value)
    {
        // Requires exactly 64 hex digits, in either case.
        if (string.IsNullOrEmpty(value) || value.Length != 64)
            return false;

        foreach (char character in value)
        {
            if (!Uri.IsHexDigit(character))
                return false;
        }

        return true;
    }

    private static bool IsSafeVersion(string value)
    {
        // Accepts at most 64 letters, digits, '.', '-' or '_'. It rejects path separators, so a
        // value that passes can be used as a folder name or a pointer line. char.IsLetterOrDigit
        // also accepts non-ASCII letters.
        if (string.IsNullOrEmpty(value) || value.Length > 64)
            return false;

        foreach (char character in value)
        {
            if (!(char.IsLetterOrDigit(character) || character == '.' || character == '-' || character == '_'))
                return false;
        }

        return true;
    }

    private static bool IsNewerVersion(string candidate, string current)
    {
        int[] candidateParts;
        int[] currentParts;
        string candidateSuffix;
        string currentSuffix;

        if (!TryParseVersion(candidate, out candidateParts, out candidateSuffix) ||
            !TryParseVersion(current, out currentParts, out currentSuffix))
        {
            // If either side does not parse, any difference counts as newer, so an unparseable
            // remote version still replaces a different installed one.
            return !string.Equals(candidate, current, StringComparison.OrdinalIgnoreCase);
        }

        // Missing parts count as zero, so "1.2" equals "1.2.0", while "1.10" is newer than "1.9"
        // because parts compare as numbers.
        int length = Math.Max(candidateParts.Length, currentParts.Length);
        for (int i = 0; i < length; i++)
        {
            int left = i < candidateParts.Length ? candidateParts[i] : 0;
            int right = i < currentParts.Length ? currentParts[i] : 0;
            if (left != right)
                return left > right;
        }

        if (string.Equals(candidateSuffix, currentSuffix, StringComparison.OrdinalIgnoreCase))
            return false;

        // Treat a final release as newer than a prerelease with the same
        // numeric version. Other prerelease suffixes use a normal comparison.
        if (string.IsNullOrEmpty(candidateSuffix))
            return true;
        if (string.IsNullOrEmpty(currentSuffix))
            return false;
        // For example, "1.2.0-rc" is newer than "1.2.0-beta" because "rc" sorts after "beta".
        return string.Compare(candidateSuffix, currentSuffix, StringComparison.OrdinalIgnoreCase) > 0;
    }

    private static bool TryParseVersion(string value, out int[] parts, out string suffix)
    {
        parts = null;
        suffix = string.Empty;
        if (string.IsNullOrEmpty(value))
            return false;

        // A leading "v" is dropped, and everything after the first '-' becomes the suffix. For
        // example, "v2.1.0-beta.1" gives parts [2, 1, 0] and suffix "beta.1".
        string numeric = value.Trim();
        if (numeric.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            numeric = numeric.Substring(1);

        int suffixIndex = numeric.IndexOf('-');
        if (suffixIndex >= 0)
        {
            suffix = numeric.Substring(suffixIndex + 1);
            numeric = numeric.Substring(0, suffixIndex);
        }

        string[] tokens = numeric.Split('.');
        if (tokens.Length == 0)
            return false;

        parts = new int[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            // Any empty or non-numeric token fails the whole parse; for example, "1..2" fails on
            // its empty middle token.
            if (!int.TryParse(tokens[i], out parts[i]) || parts[i] < 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Errors are swallowed. Callers that need the folder gone check Directory.Exists afterwards.
    /// </summary>
    private static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
        }
    }

    private static void RemoveOldVersions(string appRoot, string keepVersion)
    {
        string[] directories;
        try { directories = Array.FindAll(Directory.GetDirectories(appRoot), delegate (string directory) { return !string.Equals(Path.GetFileName(directory), keepVersion, StringComparison.OrdinalIgnoreCase); }); }
        catch { return; }

        // Makes up to 12 passes with a 500 ms sleep after each unfinished one, about 6 seconds at
        // most, which gives locked files time to be released. Folders still present after the last
        // pass are left for a later run.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            bool remaining = false;
            foreach (string directory in directories)
            {
                if (Directory.Exists(directory))
                {
                    DeleteDirectory(directory);
                    if (Directory.Exists(directory))
                        remaining = true;
                }
            }
            if (!remaining)
                return;
            Thread.Sleep(500);
        }
    }

    private void StartShell(string installRoot, string dataRoot)
    {
        string executable = Path.Combine(installRoot, "desktop", "bin", "LMU Trainer.exe");
        if (!File.Exists(executable))
            throw new FileNotFoundException("The installed package is missing its application shell.");

        var startInfo = new ProcessStartInfo();
        startInfo.FileName = executable;
        startInfo.Arguments = _demo ? "--demo" : string.Empty;
        startInfo.WorkingDirectory = Path.GetDirectoryName(executable);
        // UseShellExecute must be false for EnvironmentVariables to apply. The child gets the
        // launcher's environment plus the data folder.
        startInfo.UseShellExecute = false;
        startInfo.EnvironmentVariables["LMU_TRAINER_DATA"] = dataRoot;

        Process process = Process.Start(startInfo);
        if (process == null)
            throw new InvalidOperationException("The application shell could not be started.");

        // The real shell continues running. A quick non-zero exit means
        // it could not start.
        if (process.WaitForExit(1500) && process.ExitCode != 0)
            throw new InvalidOperationException("The application shell stopped straight away (exit code " + process.ExitCode + ").");
    }

    private static bool IsWebView2Installed()
    {
        // Microsoft's global runtime installer registers a non-zero version.
        string[] subKeys =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };

        foreach (string subKey in subKeys)
        {
            // Either registry location in either hive is enough.
            if (HasVersionValue(Registry.LocalMachine, subKey) || HasVersionValue(Registry.CurrentUser, subKey))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A missing key, a non-string "pv" value, an empty or all-zero version, or an access error all
    /// count as not installed.
    /// </summary>
    private static bool HasVersionValue(RegistryKey hive, string path)
    {
        try
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                if (key == null)
                    return false;

                string version = key.GetValue("pv") as string;
                return !string.IsNullOrEmpty(version) && version != "0.0.0.0";
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gives first-time PC users a plain explanation and a button instead of
    /// showing the raw Edge loader error. Existing installs are not blocked:
    /// a future or portable WebView2 distribution may work even if this
    /// detector cannot see it.
    /// </summary>
    private bool ConfirmMissingWebView2()
    {
        DialogResult answer = MessageBox.Show(
            this,
            "LMU Trainer needs the Microsoft Edge WebView2 Runtime, which does not appear to be installed." + Environment.NewLine + Environment.NewLine +
            "Click OK to open Microsoft's free download page, then run LMU Trainer again." + Environment.NewLine +
            "Click Cancel to try starting anyway.",
            "LMU Trainer",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information);

        // The return value means "continue start-up": Cancel or closing the box returns true. OK
        // opens the download page and returns false, so RunAsync closes the window.
        if (answer != DialogResult.OK)
            return true;

        try
        {
            // A failure to open the browser is ignored; the launcher still closes.
            Process.Start(new ProcessStartInfo(WebView2DownloadUrl) { UseShellExecute = true });
        }
        catch
        {
        }

        return false;
    }
}
