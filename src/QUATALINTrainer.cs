/*
 * Defines two data holders: a data-contract manifest describing a package's availability, version,
 * size, hash and URL, and a plain-field record of a stored package.
 */
using System.Runtime.Serialization;

[DataContract]
internal sealed class ClientManifest
{
    /// <summary>
    /// Each Name fixes the serialized key, so renaming a property leaves the expected input format
    /// unchanged.
    /// </summary>
    [DataMember(Name = "available")]
    public bool Available { get; set; }

    [DataMember(Name = "version")]
    public string Version { get; set; }

    [DataMember(Name = "packageSizeBytes")]
    public long PackageSizeBytes { get; set; }

    [DataMember(Name = "packageSha256")]
    public string PackageSha256 { get; set; }

    [DataMember(Name = "packageUrl")]
    public string PackageUrl { get; set; }
}

internal sealed class CachedPackage
{
    public string Version;
    public long SizeBytes;
    public string Sha256;
    public string Path;
}
