/*
 * Exercises the static rules in Launcher.exe (version ordering, manifest validation and the cache
 * pointer file) by reflection, with no launcher process and no server. The two private helpers
 * unbox the bool results so that the assertions read plainly.
 */
using System.IO;
using Xunit;

/// <summary>The rules that the jobs rest on and that need no server.</summary>
public class RuleTests
{
    private static bool IsNewer(string candidate, string current)
    {
        return (bool)Harness.Call(null, "IsNewerVersion", candidate, current);
    }

    private static bool ShouldInstall(string candidate, string installed, bool reinstall)
    {
        return (bool)Harness.Call(null, "ShouldInstall", candidate, installed, reinstall);
    }

    [Fact]
    public void VersionOrderingDecidesWhatIsInstalled()
    {
        // Neither form is newer than the other, so a missing trailing component compares as zero.
        Assert.False(IsNewer("1.2", "1.2.0"));
        Assert.False(IsNewer("1.2.0", "1.2"));
        Assert.True(IsNewer("1.10", "1.9"));
        // A leading "v" is expected to be ignored, and a release ranks above a prerelease of the
        // same version.
        Assert.True(IsNewer("v1.2.0", "1.2.0-beta"));
        Assert.False(IsNewer("1.2.0-beta", "1.2.0"));
        Assert.True(IsNewer("1.2.0-rc1", "1.2.0-beta"));
        // A version that does not parse is expected to count as newer in either position, so each
        // pairing of "nightly" with 1.2.0 yields true.
        Assert.True(IsNewer("nightly", "1.2.0"));
        Assert.True(IsNewer("1.2.0", "nightly"));

        // A reinstall only repeats the same version and never installs an older one; with nothing
        // installed, any candidate is installed.
        Assert.False(ShouldInstall("1.2.0", "1.2.0", false));
        Assert.True(ShouldInstall("1.2.0", "1.2.0", true));
        Assert.False(ShouldInstall("1.1.0", "1.2.0", true));
        Assert.True(ShouldInstall("0.1", null, false));
    }

    [Fact]
    public void IsValidPackageAcceptsOnlyCompleteManifests()
    {
        // A valid manifest. Its size, 262144000 bytes, is 250 × 1024 × 1024 and is accepted, while
        // one byte more is refused, so it is the upper limit.
        object manifest = Harness.New("ClientManifest", "Available", true, "Version", "1.2.0", "PackageSizeBytes", 262144000L,
            "PackageSha256", new string('A', 64), "PackageUrl", "/package.zip");
        Assert.True((bool)Harness.Call(null, "IsValidPackage", manifest));
        Assert.False((bool)Harness.Call(null, "IsValidPackage", new object[] { null }));
        // Member and value pairs, each breaking one rule: a path-like version, a null version, a
        // zero size, one byte over the limit, 63 hex digits, a non-hex digit, an empty URL.
        // Uppercase 'A' passed above, so either case of hex is accepted.
        object[] refused = { "Available", false, "Version", "../1.0", "Version", null, "PackageSizeBytes", 0L, "PackageSizeBytes", 262144001L,
            "PackageSha256", new string('a', 63), "PackageSha256", new string('g', 64), "PackageUrl", "" };
        for (int i = 0; i < refused.Length; i += 2)
        {
            object kept = Harness.Swap(manifest, (string)refused[i], refused[i + 1]);
            Assert.False((bool)Harness.Call(null, "IsValidPackage", manifest), refused[i] + " " + refused[i + 1]);
            Harness.Swap(manifest, (string)refused[i], kept);
        }
    }

    [Fact]
    public void TheCachePointerNamesAPackageThatIsStillThere()
    {
        string cache = Harness.NewFolder();
        string hash = new string('a', 64);
        string zip = Path.Combine(cache, "LMU-Trainer-package-" + hash + ".zip");
        File.WriteAllText(zip, "zip");
        object package = Harness.New("CachedPackage", "Version", "1.2.0", "SizeBytes", 3L, "Sha256", hash);
        Harness.Call(null, "WriteCachedPackage", cache, package);
        // The pointer holds version, size and hash on three lines joined by \n, with no trailing
        // newline and no path.
        Assert.Equal("1.2.0\n3\n" + hash, File.ReadAllText(Path.Combine(cache, "current.txt")));

        object read = Harness.Call(null, "ReadCachedPackage", cache);
        Assert.Equal("1.2.0", Harness.Member(read, "Version"));
        Assert.Equal(3L, Harness.Member(read, "SizeBytes"));
        // The path is rebuilt from the cache folder and the hash.
        Assert.Equal(zip, Harness.Member(read, "Path"));

        // Each case must make ReadCachedPackage return null: a missing hash line, a path-like
        // version, a non-numeric size, a zero size, and an invalid hash.
        foreach (string malformed in new[] { "1.2.0\n3", "../1\n3\n" + hash, "1.2.0\nthree\n" + hash, "1.2.0\n0\n" + hash, "1.2.0\n3\nnot-a-hash" })
        {
            File.WriteAllText(Path.Combine(cache, "current.txt"), malformed);
            Assert.Null(Harness.Call(null, "ReadCachedPackage", cache));
        }
        Harness.Call(null, "WriteCachedPackage", cache, package);
        File.Delete(zip);
        // A well-formed pointer whose zip is gone also reads as null.
        Assert.Null(Harness.Call(null, "ReadCachedPackage", cache));
    }
}
