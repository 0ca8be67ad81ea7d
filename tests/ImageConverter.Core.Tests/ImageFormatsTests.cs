/*
 * Tests for the static ImageFormats lookups: mapping extensions to format names, format names to
 * file extensions and MIME types, picking a download extension from a content type or a URL, and
 * deciding whether an input path can be read.
 */
namespace ImageConverter.Core.Tests;

public class ImageFormatsTests
{
    [Fact]
    public void LooksUpFormatsExtensionsAndContentTypes()
    {
        // The lookup takes extensions with or without a dot and in any case, and reduces synonyms
        // such as JPEG to JPG and HEIF to HEIC; unknown or empty input gives null.
        Assert.Equal("JPG", ImageFormats.GetFormatFromExtension(".JPEG"));
        Assert.Equal("HEIC", ImageFormats.GetFormatFromExtension("heif"));
        Assert.Null(ImageFormats.GetFormatFromExtension(".tiff"));
        Assert.Null(ImageFormats.GetFormatFromExtension(""));

        Assert.Equal("jpg", ImageFormats.GetFileExtension("JPEG"));
        Assert.Equal("webp", ImageFormats.GetFileExtension("WEBP"));

        Assert.Equal("image/x-icon", ImageFormats.GetContentType("ico"));
        Assert.Equal("application/octet-stream", ImageFormats.GetContentType("TIFF"));
        // Unknown formats fall back to application/octet-stream, but every output format must have
        // its own type.
        Assert.All(ImageFormats.OutputFormats, f => Assert.NotEqual("application/octet-stream", ImageFormats.GetContentType(f)));
    }

    [Theory]
    [InlineData("https://example.com/a.gif", "image/jpeg", ".jpg")]
    [InlineData("https://example.com/a.gif", "image/x-icon", ".ico")]
    [InlineData("https://example.com/a.gif", "image/heif", ".heic")]
    [InlineData("https://example.com/b/A.WEBP?x=1", "", ".webp")]
    [InlineData("https://example.com/noext", "text/html", ".png")]
    [InlineData("not a url.gif", null, ".png")]
    public void GetImageExtension_PrefersTheContentTypeThenTheUrl(string url, string? contentType, string expected)
    {
        Assert.Equal(expected, ImageFormats.GetImageExtension(url, contentType!));
    }

    [Theory]
    [InlineData("photo.HEIF", true)]
    [InlineData("drawing.svg", false)]
    public void IsSupportedInput_GoesByTheExtension(string path, bool expected)
    {
        Assert.Equal(expected, ImageFormats.IsSupportedInput(path));
    }
}
