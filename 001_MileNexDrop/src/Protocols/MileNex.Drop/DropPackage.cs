using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MileNex.Drop;

public sealed record DropBuildResult(DropManifest Manifest, string ZipPath, string Sha256);
