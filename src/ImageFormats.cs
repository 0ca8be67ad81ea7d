/*
 * Shared vocabulary for conversions: the rotation and flip choices, the accepted input extensions
 * and output format names, and helpers that map between extensions, format names, file extensions
 * and media types. The lookups ignore case and fall back to null, the lowercased name,
 * octet-stream or ".png" when nothing matches.
 */
namespace ImageConverter.Core;

public enum RotationType
{
    None,
    Rotate90Clockwise,
    Rotate90CounterClockwise,
    Rotate180,
    FlipHorizontal,
    FlipVertical
}

public static class ImageFormats
{
    /// <summary>
    /// These are the upper-case names that SaveImage accepts; SaveImage also accepts JPEG, which is
    /// not listed.
    /// </summary>
    public static readonly string[] OutputFormats = new[] 
    { 
        "PNG", "JPG", "GIF", "BMP", "WEBP", "HEIC", "ICO", "SVG" 
    };

    /// <summary>
    /// Entries are lower-case with a leading dot and are matched exactly by IsSupportedInput.
    /// </summary>
    public static readonly string[] InputExtensions = new[] 
    { 
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".heif", ".ico"
    };

    public static string? GetFormatFromExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return null;

        return extension.ToLowerInvariant().TrimStart('.') switch
        {
            "png" => "PNG",
            "jpg" or "jpeg" => "JPG",
            "gif" => "GIF",
            "bmp" => "BMP",
            "webp" => "WEBP",
            "heic" or "heif" => "HEIC",
            "ico" => "ICO",
            "svg" => "SVG",
            _ => null
        };
    }

    public static string GetFileExtension(string format)
    {
        // JPEG is shortened to jpg, and any other name is simply lowercased, so WEBP gives webp.
        return format.ToUpperInvariant() == "JPEG" ? "jpg" : format.ToLowerInvariant();
    }

    public static string GetContentType(string format)
    {
        return format.ToUpperInvariant() switch
        {
            "PNG" => "image/png",
            "JPG" or "JPEG" => "image/jpeg",
            "GIF" => "image/gif",
            "BMP" => "image/bmp",
            "WEBP" => "image/webp",
            "HEIC" => "image/heic",
            "ICO" => "image/x-icon",
            "SVG" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }
    /// <summary>
    /// The content type takes precedence over the URL and is tested by substring in this order; for
    /// example, image/x-icon matches "ico". With no match, the lowercased extension of the URL path
    /// without its query is used, so "/img/Cat.GIF?s=2" gives ".gif". Otherwise the result is
    /// ".png".
    /// </summary>
    public static string GetImageExtension(string url, string contentType)
    {
        if (!string.IsNullOrEmpty(contentType))
        {
            if (contentType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                contentType.Contains("jpg", StringComparison.OrdinalIgnoreCase)) return ".jpg";

            if (contentType.Contains("png", StringComparison.OrdinalIgnoreCase)) return ".png";
            if (contentType.Contains("gif", StringComparison.OrdinalIgnoreCase)) return ".gif";
            if (contentType.Contains("webp", StringComparison.OrdinalIgnoreCase)) return ".webp";
            if (contentType.Contains("bmp", StringComparison.OrdinalIgnoreCase)) return ".bmp";
            if (contentType.Contains("heic", StringComparison.OrdinalIgnoreCase) ||
                contentType.Contains("heif", StringComparison.OrdinalIgnoreCase)) return ".heic";
            if (contentType.Contains("ico", StringComparison.OrdinalIgnoreCase)) return ".ico";
        }

        if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var ext = Path.GetExtension(uri.LocalPath).ToLowerInvariant();
            if (!string.IsNullOrEmpty(ext)) return ext;
        }

        return ".png"; // fallback default
    }

    public static bool IsSupportedInput(string path)
    {
        // A path without an extension yields an empty string and so is rejected, and case is
        // ignored.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return InputExtensions.Contains(ext);
    }
}
