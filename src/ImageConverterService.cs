/*
 * Converts images between formats from file paths, from streams or into in-memory previews, using
 * ImageSharp for most work and ImageMagick as a bridge for HEIC/HEIF and ICO. Every path runs the
 * same pipeline: LoadImage decodes to an ImageSharp image, ApplyTransforms rotates or flips,
 * shrinks to the size limits and then optionally applies black and white, and SaveImage encodes by
 * format name. The public conversion methods catch exceptions and return a failed result carrying
 * the message. The batch method calls the single-file method for each input and tallies the
 * outcomes, and previews re-encode in memory so the effect of the target format shows.
 */
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Webp;
using ImageMagick;

namespace ImageConverter.Core;

public class ImageConverterService
{
    private readonly ILogger _logger;

    public ImageConverterService(ILogger logger)
    {
        // A null logger is rejected up front because every method logs unconditionally.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Loads, transforms and writes one file on a worker thread, filling the result object inside
    /// the closure. Any failure, such as a missing file, undecodable input or unknown format name,
    /// becomes a failed result instead of an exception. The token is handed to Task.Run, and a
    /// cancellation it raises is reported as "Conversion cancelled".
    /// </summary>
    public async Task<ConversionResult> ConvertImageAsync(
        string inputPath,
        string outputPath,
        string targetFormat,
        bool convertToBlackAndWhite = false,
        RotationType rotation = RotationType.None,
        int maxWidth = 0,
        int maxHeight = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Information("Starting conversion: {InputPath} -> {OutputPath} ({Format})", 
                inputPath, outputPath, targetFormat);

            var result = new ConversionResult
            {
                InputPath = inputPath,
                OutputPath = outputPath,
                Format = targetFormat
            };

            await Task.Run(() =>
            {
                using var image = LoadImage(inputPath);
                ApplyTransforms(image, convertToBlackAndWhite, rotation, maxWidth, maxHeight, inputPath);
                SaveImage(image, outputPath, targetFormat);
                result.Success = true;
                result.Message = "Conversion completed successfully";
            }, cancellationToken);

            _logger.Information("Conversion completed successfully: {OutputPath}", outputPath);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught separately so that it logs a warning rather than an error and
            // gets its own message.
            _logger.Warning("Conversion cancelled: {InputPath}", inputPath);
            return new ConversionResult
            {
                InputPath = inputPath,
                OutputPath = outputPath,
                Format = targetFormat,
                Success = false,
                Message = "Conversion cancelled"
            };
        }
        catch (Exception ex)
        {
            // Any other exception, including NotSupportedException for an unknown target format,
            // is logged with its stack trace, and its message is returned to the caller.
            _logger.Error(ex, "Error converting image: {InputPath}", inputPath);
            return new ConversionResult
            {
                InputPath = inputPath,
                OutputPath = outputPath,
                Format = targetFormat,
                Success = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// In-memory variant for uploaded streams. The extension steers decoding only for
    /// HEIC/HEIF/ICO, and the encoded bytes are returned with a download name and media type. The
    /// input stream is not disposed here.
    /// </summary>
    public async Task<ConversionBytesResult> ConvertImageToBytesAsync(
        Stream inputStream,
        string inputExtension,
        string originalFileName,
        string targetFormat,
        bool convertToBlackAndWhite = false,
        RotationType rotation = RotationType.None,
        int maxWidth = 0,
        int maxHeight = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Information("Starting in-memory conversion: {FileName} -> {Format}",
                originalFileName, targetFormat);

            return await Task.Run(() =>
            {
                using var image = LoadImage(inputStream, inputExtension);
                ApplyTransforms(image, convertToBlackAndWhite, rotation, maxWidth, maxHeight, originalFileName);

                using var outputStream = new MemoryStream();
                SaveImage(image, outputStream, targetFormat);

                // The download name keeps the original base name and takes the target's extension.
                // For example, "photo.heic" converted to "JPEG" gives "photo.jpg" with image/jpeg,
                // and a blank name gives "converted.jpg".
                var baseName = string.IsNullOrWhiteSpace(originalFileName)
                    ? "converted"
                    : Path.GetFileNameWithoutExtension(originalFileName);

                return new ConversionBytesResult
                {
                    Success = true,
                    Message = "Conversion completed successfully",
                    Data = outputStream.ToArray(),
                    FileName = $"{baseName}.{ImageFormats.GetFileExtension(targetFormat)}",
                    ContentType = ImageFormats.GetContentType(targetFormat)
                };
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("In-memory conversion cancelled: {FileName}", originalFileName);
            return new ConversionBytesResult
            {
                Success = false,
                Message = "Conversion cancelled"
            };
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error converting image in memory: {FileName}", originalFileName);
            return new ConversionBytesResult
            {
                Success = false,
                Message = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Converts files one after another, not in parallel, writing each into outputDirectory under
    /// its base name plus the target extension. Per-file failures are counted and the loop carries
    /// on. Cancellation is checked before each file, so a cancelled batch returns the results
    /// gathered so far while TotalFiles still holds the full input count.
    /// </summary>
    public async Task<BatchConversionResult> ConvertBatchAsync(
        List<string> inputPaths,
        string outputDirectory,
        string targetFormat,
        bool convertToBlackAndWhite = false,
        RotationType rotation = RotationType.None,
        int maxWidth = 0,
        int maxHeight = 0,
        IProgress<BatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var batchResult = new BatchConversionResult
        {
            TotalFiles = inputPaths.Count
        };

        _logger.Information("Starting batch conversion: {Count} files to {Format}",
            inputPaths.Count, targetFormat);

        for (int i = 0; i < inputPaths.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warning("Batch conversion cancelled after {Processed} files", i);
                break;
            }

            var inputPath = inputPaths[i];
            var fileName = Path.GetFileNameWithoutExtension(inputPath);
            // The input extension is dropped, so "scans/a.png" converted to "WEBP" becomes
            // "a.webp" in outputDirectory. Inputs with the same base name resolve to the same
            // path, and File.Create replaces an existing file.
            var outputPath = Path.Combine(outputDirectory, $"{fileName}.{ImageFormats.GetFileExtension(targetFormat)}");

            // ConvertImageAsync catches its own exceptions, so a failed or cancelled file only
            // adds a failed entry here.
            var conversionResult = await ConvertImageAsync(inputPath, outputPath, targetFormat, convertToBlackAndWhite, rotation, maxWidth, maxHeight, cancellationToken);
            batchResult.Results.Add(conversionResult);

            if (conversionResult.Success)
                batchResult.SuccessfulCount++;
            else
                batchResult.FailedCount++;

            // Progress is reported after each file with a 1-based position, and IsCompleted is set
            // only at the last index.
            progress?.Report(new BatchProgress
            {
                CurrentFile = i + 1,
                TotalFiles = inputPaths.Count,
                CurrentFileName = Path.GetFileName(inputPath),
                IsCompleted = (i == inputPaths.Count - 1)
            });
        }

        _logger.Information("Batch conversion completed: {Successful}/{Total} successful",
            batchResult.SuccessfulCount, batchResult.TotalFiles);

        return batchResult;
    }

    /// <summary>
    /// The file stream is closed once decoding returns, because the image is then held fully in
    /// memory.
    /// </summary>
    public Image LoadImage(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return LoadImage(stream, Path.GetExtension(filePath));
    }

    /// <summary>
    /// The extension only chooses the decoder path. HEIC, HEIF and ICO go through ImageMagick,
    /// while everything else is detected by ImageSharp from the stream content, so a mislabelled
    /// PNG still loads.
    /// </summary>
    public Image LoadImage(Stream stream, string extension)
    {
        var normalizedExtension = NormalizeExtension(extension);

        if (normalizedExtension is ".heic" or ".heif" or ".ico")
        {
            // ICO gets an explicit format hint, while HEIC/HEIF are left to ImageMagick's own
            // detection.
            using var magick = normalizedExtension == ".ico" ? new MagickImage(stream, MagickFormat.Ico) : new MagickImage(stream);

            using var pngStream = new MemoryStream();
            // The image is re-encoded as lossless PNG with alpha so that ImageSharp, which handles
            // every later step, can load it.
            magick.Write(pngStream, MagickFormat.Png);
            // The stream is rewound, otherwise Image.Load would start reading at the end of the
            // written data.
            pngStream.Position = 0;

            return Image.Load(pngStream);
        }

        // Let ImageSharp auto-detect the format from the stream.
        return Image.Load(stream);
    }

    /// <summary>
    /// Produces a transformed copy showing how the image would look after encoding to targetFormat,
    /// leaving originalImage untouched. For ICO, HEIC and SVG the transformed clone is returned
    /// without a round trip. Other formats are encoded and decoded again, so JPEG compression
    /// becomes visible, and the intermediate clone is disposed. The caller owns the returned image
    /// and must dispose it.
    /// </summary>
    public Image GenerateFormatPreview(
        Image originalImage,
        string targetFormat,
        bool convertToBlackAndWhite = false,
        RotationType rotation = RotationType.None,
        int maxWidth = 0,
        int maxHeight = 0)
    {
        // CloneAs gives an independent copy, so the in-place Mutate calls in ApplyTransforms don't
        // alter the caller's image.
        var preview = originalImage.CloneAs<Rgba32>();

        ApplyTransforms(preview, convertToBlackAndWhite, rotation, maxWidth, maxHeight, "preview");

        var normalized = targetFormat.ToUpperInvariant();
        if (normalized is "ICO" or "HEIC" or "SVG")
            return preview;

        try
        {
            using var buffer = new MemoryStream();
            // An unknown format name throws NotSupportedException here, and the finally still
            // releases the clone.
            SaveImage(preview, buffer, targetFormat);
            buffer.Position = 0;

            return Image.Load(buffer);
        }
        finally
        {
            preview.Dispose();
        }
    }

    /// <summary>
    /// Returns PNG bytes of the preview for display; the intermediate preview image is disposed on
    /// return.
    /// </summary>
    public byte[] GeneratePreviewPngBytes(
        Image originalImage,
        string targetFormat,
        bool convertToBlackAndWhite = false,
        RotationType rotation = RotationType.None,
        int maxWidth = 0,
        int maxHeight = 0)
    {
        using var preview = GenerateFormatPreview(
            originalImage,
            targetFormat,
            convertToBlackAndWhite,
            rotation,
            maxWidth,
            maxHeight);

        using var pngStream = new MemoryStream();
        preview.SaveAsPng(pngStream);

        return pngStream.ToArray();
    }

    /// <summary>
    /// Order matters: rotation runs before resizing, so the limits apply to the rotated
    /// orientation. For example, a 3000x4000 image rotated 90 degrees becomes 4000x3000, and with
    /// maxWidth 1000 it ends at 1000x750. Every step mutates the image in place, and logName only
    /// labels the log entries.
    /// </summary>
    private void ApplyTransforms(
        Image image,
        bool convertToBlackAndWhite,
        RotationType rotation,
        int maxWidth,
        int maxHeight,
        string logName)
    {
        if (rotation != RotationType.None)
        {
            ApplyRotation(image, rotation);
            _logger.Information("Applied rotation {Rotation} to {Name}", rotation, logName);
        }

        if (ApplyMaxDimensions(image, maxWidth, maxHeight))
        {
            _logger.Information("Resized {Name} to {Width}x{Height} (max {MaxWidth}x{MaxHeight})",
                logName, image.Width, image.Height, maxWidth, maxHeight);
        }

        if (convertToBlackAndWhite)
        {
            ApplyBlackAndWhite(image);
            _logger.Information("Applied black and white filter to {Name}", logName);
        }
    }

    private void SaveImage(Image image, string outputPath, string format)
    {
        using var output = File.Create(outputPath);
        SaveImage(image, output, format);
    }

    /// <summary>
    /// Format names are matched case-insensitively, and JPG and JPEG share one encoder. ICO, HEIC
    /// and SVG go through helpers that all start from a PNG encoding of the image.
    /// </summary>
    private void SaveImage(Image image, Stream output, string format)
    {
        switch (format.ToUpperInvariant())
        {
            case "PNG":
                image.SaveAsPng(output);
                break;
            case "JPG":
            case "JPEG":
                image.SaveAsJpeg(output);
                break;
            case "GIF":
                image.SaveAsGif(output);
                break;
            case "BMP":
                image.SaveAsBmp(output);
                break;
            case "WEBP":
                image.Save(output, new WebpEncoder());
                break;
            case "ICO":
                SaveAsIco(image, output);
                break;
            case "HEIC":
                SaveAsHeic(image, output);
                break;
            case "SVG":
                SaveAsSvg(image, output);
                break;
            default:
                throw new NotSupportedException($"Unsupported format: {format}");
        }
    }

    /// <summary>
    /// Any other value, including None, matches no case and leaves the image as it is.
    /// </summary>
    private void ApplyRotation(Image image, RotationType rotation)
    {
        image.Mutate(x =>
        {
            switch (rotation)
            {
                case RotationType.Rotate90Clockwise:
                    x.Rotate(90);
                    break;
                case RotationType.Rotate90CounterClockwise:
                    x.Rotate(-90);
                    break;
                case RotationType.Rotate180:
                    x.Rotate(180);
                    break;
                case RotationType.FlipHorizontal:
                    x.Flip(FlipMode.Horizontal);
                    break;
                case RotationType.FlipVertical:
                    x.Flip(FlipMode.Vertical);
                    break;
            }
        });
    }

    private void ApplyBlackAndWhite(Image image)
    {
        image.Mutate(x => x.BlackWhite());
    }

    // Resize down only (never enlarge). 0 on either axis = no constraint on that axis.
    private bool ApplyMaxDimensions(Image image, int maxWidth, int maxHeight)
    {
        // Both limits are zero or negative, so there is nothing to do. The return value tells the
        // caller whether to log a resize.
        if (maxWidth <= 0 && maxHeight <= 0)
            return false;

        // A missing limit becomes int.MaxValue, so only the given axis constrains. For example,
        // 4000x3000 with maxWidth 1000 and maxHeight 0 targets 1000 by int.MaxValue, and
        // ResizeMode.Max keeps the aspect ratio, yielding 1000x750.
        var targetWidth = maxWidth > 0 ? maxWidth : int.MaxValue;
        var targetHeight = maxHeight > 0 ? maxHeight : int.MaxValue;

        // An image that already fits is left alone rather than enlarged.
        if (image.Width <= targetWidth && image.Height <= targetHeight)
            return false;

        image.Mutate(x => x.Resize(new ResizeOptions
        {
            Size = new Size(targetWidth, targetHeight),
            Mode = ResizeMode.Max
        }));

        return true;
    }

    /// <summary>
    /// Fits the image inside a 32x32 square, keeping its aspect ratio and filling the rest with
    /// transparency. For example, a 64x32 image becomes a 32x16 picture padded to 32x32. The square
    /// is then handed to ImageMagick as PNG to be written as ICO, and the clone leaves the caller's
    /// image unchanged.
    /// </summary>
    private void SaveAsIco(Image image, Stream output)
    {
        using var icon = image.Clone(ctx => ctx
            .Resize(new ResizeOptions
            {
                Size = new Size(32, 32),
                Mode = ResizeMode.Pad,
                PadColor = SixLabors.ImageSharp.Color.Transparent
            }));

        using var pngStream = new MemoryStream();
        icon.SaveAsPng(pngStream);
        pngStream.Position = 0;

        using var magick = new MagickImage(pngStream, MagickFormat.Png);
        magick.Write(output, MagickFormat.Ico);
    }

    /// <summary>
    /// ImageMagick writes the HEIC from a lossless PNG copy of the already transformed image.
    /// </summary>
    private void SaveAsHeic(Image image, Stream output)
    {
        using var pngStream = new MemoryStream();
        image.SaveAsPng(pngStream);
        pngStream.Position = 0;

        using var magick = new MagickImage(pngStream, MagickFormat.Png);
        magick.Write(output, MagickFormat.Heic);
    }

    /// <summary>
    /// Wraps the image as a base64 PNG inside an SVG image element sized to its pixel dimensions.
    /// The result is raster content in an SVG container, not vector paths.
    /// </summary>
    private void SaveAsSvg(Image image, Stream output)
    {
        using var pngStream = new MemoryStream();
        image.SaveAsPng(pngStream);

        var base64 = Convert.ToBase64String(pngStream.ToArray());
        var svg = $@"<svg xmlns=""http://www.w3.org/2000/svg"" 
                    xmlns:xlink=""http://www.w3.org/1999/xlink"" 
                    width=""{image.Width}"" height=""{image.Height}"">
                    <image xlink:href=""data:image/png;base64,{base64}"" 
                    width=""{image.Width}"" height=""{image.Height}""/>
                </svg>";

        // leaveOpen stops the writer's disposal from closing the caller's stream, such as the
        // MemoryStream that ConvertImageToBytesAsync reads afterwards.
        using var writer = new StreamWriter(output, leaveOpen: true);
        writer.Write(svg);
        writer.Flush();
    }

    /// <summary>
    /// Maps " HEIC" or "heic" to ".heic". Null or blank input becomes ".png", which LoadImage sends
    /// down the auto-detect path.
    /// </summary>
    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return ".png";

        extension = extension.Trim().ToLowerInvariant();
        return extension.StartsWith('.') ? extension : "." + extension;
    }
}
