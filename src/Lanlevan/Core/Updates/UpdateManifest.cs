/*
 * The release manifest: the newest version and, for each exe, its name, download URL and SHA-256.
 * It is plain JSON with camel-case names, read through a source-generated context.
 */
using System.Text.Json.Serialization;

namespace Lanlevan.Core.Updates;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = [];

    /// <summary>The entry for one exe, matched ignoring case as Windows file names are; null when it isn't listed.</summary>
    public ManifestFile? FileNamed(string exeName) =>
        Files.FirstOrDefault(f => string.Equals(f.Name, exeName, StringComparison.OrdinalIgnoreCase));
}

public sealed class ManifestFile
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Hex digest of the file; empty or missing means no hash check.</summary>
    public string? Sha256 { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdateManifest))]
public sealed partial class UpdateManifestJson : JsonSerializerContext
{
}
