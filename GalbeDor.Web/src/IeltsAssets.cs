namespace GalbeDor.Web;

using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;

/// <summary>
/// Asset addresses that change exactly when the asset does.
///
/// Every practice page names its stylesheet, script and art from here, and the address carries the content's own digest.
/// A long lived cache reuses an address once it has seen it, so a new stylesheet or a corrected script on an unchanged
/// address stays hidden behind whatever a browser or a cacheable CDN object already holds, and behind what soft navigation
/// has kept on screen; the practice page itself silently stops agreeing with the module backing it. A digest in the
/// address leaves nothing to agree about: a different asset names a different address, the stale one is still correct for
/// the markup that names it, and the correct one comes down on the next request.
/// </summary>
public sealed class IeltsAssets
{
    /// <summary>Where the practice surface's own files live: the whole static web assets path of this package.</summary>
    public const string Root = "_content/GalbeDor.Web";

    /// <summary>
    /// Lazy and held by a singleton, so the digest is computed once, on first use. Files changed
    /// after that keep the old version until restart.
    /// </summary>
    private readonly Lazy<string> version;

    public IeltsAssets(IWebHostEnvironment environment) =>
        version = new(() => Compute(environment.WebRootFileProvider));

    /// <summary>Short digest over the content of every file under <see cref="Root"/>.</summary>
    public string Version => version.Value;

    /// <summary>
    /// Only the query string changes with content; the path stays the file's own static path.
    /// </summary>
    public string Url(string file) => $"/{Root}/{file}?v={Version}";

    /// <summary>
    /// SHA-256 over the name and content of every file directly under <see cref="Root"/>, in ordinal name order,
    /// cut to its first 12 hex digits; "unversioned" when there are no files.
    /// </summary>
    public static string Compute(IFileProvider files)
    {
        // Only direct children count, and subfolders are skipped. Ordinal order keeps the digest
        // independent of culture and of the provider's listing order.
        var entries = files.GetDirectoryContents(Root).Where(f => !f.IsDirectory).OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();
        if (entries.Length == 0)
        {
            return "unversioned";
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in entries)
        {
            // Folding in the name and a newline makes a rename or a content move between files
            // change the digest even when the bytes stay the same.
            hash.AppendData(Encoding.UTF8.GetBytes(file.Name + "\n"));
            using var stream = file.CreateReadStream();
            var chunk = new byte[81920];
            int read;
            while ((read = stream.Read(chunk)) > 0)
            {
                hash.AppendData(chunk, 0, read);
            }
        }
        // 32 bytes give 64 hex digits, of which the first 12 (48 bits) are kept, lowercased for
        // the URL.
        return Convert.ToHexString(hash.GetHashAndReset()).Substring(0, 12).ToLowerInvariant();
    }
}
