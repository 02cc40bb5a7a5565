using System;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

/// <summary>
/// Serialized by DataContractJsonSerializer; only members marked DataMember are read or written,
/// under the lowercase names given, so renaming properties is safe but changing Name breaks the
/// wire format.
/// </summary>
[System.Runtime.Serialization.DataContractAttribute]
internal sealed class ClientManifest
{
    [System.Runtime.Serialization.DataMemberAttribute(Name = "available")]
    public bool Available { get; set; }

    [System.Runtime.Serialization.DataMemberAttribute(Name = "version")]
    public string Version { get; set; }

    [System.Runtime.Serialization.DataMemberAttribute(Name = "packageSizeBytes")]
    public long PackageSizeBytes { get; set; }

    [System.Runtime.Serialization.DataMemberAttribute(Name = "packageSha256")]
    public string PackageSha256 { get; set; }

    [System.Runtime.Serialization.DataMemberAttribute(Name = "packageUrl")]
    public string PackageUrl { get; set; }
}

/// <summary>
/// Not a data contract, so it is never read by the JSON serializer.
/// </summary>
internal sealed class CachedPackage
{
    public string Version;
    public long SizeBytes;
    public string Sha256;
    public string Path;
}
