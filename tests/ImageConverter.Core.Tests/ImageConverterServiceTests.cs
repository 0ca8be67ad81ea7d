/*
 * Tests for ImageConverterService that run real conversions on files in a temporary folder and
 * check the results by decoding the output with ImageSharp. Each test builds its input with
 * MakePng or reads the small HEIC sample, then calls the service and asserts on sizes, pixels,
 * detected formats, result messages and captured log events. The service is built with a logger
 * that writes into _logged, so the error-path tests can count events by level. Batch tests pass
 * ListProgress, which runs its callback inside Report, so a test can watch or cancel the batch
 * between files.
 */
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageConverter.Core.Tests;

public class ImageConverterServiceTests : IDisposable
{
    private const string Heic = "Data/tiny.heic"; // 16x8, made once with heif-enc

    private readonly List<LogEvent> _logged = new();
    private readonly ImageConverterService _service;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own empty folder,
    /// and Dispose removes it with everything the test wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("imageconverter-").FullName;

    public ImageConverterServiceTests()
    {
        // Every log event goes into _logged, so the error tests can check which failures were
        // logged as errors (with an exception) and which as warnings.
        _service = new ImageConverterService(new LoggerConfiguration().WriteTo.Sink(new ListSink(_logged)).CreateLogger());
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // A 64x40 blue PNG with a red pixel at (0,0).
    private string MakePng(string name = "in.png")
    {
        var path = Path.Combine(_dir, name);
        // The lone red corner pixel lets the rotation tests see where (0,0) ends up, and the JPEG
        // preview test see it blurred.
        using var image = new Image<Rgba32>(64, 40, Color.Blue);
        image[0, 0] = Color.Red;
        image.SaveAsPng(path);
        return path;
    }

    [Fact]
    public async Task ConvertImageAsync_RotatesDownscalesAndTurnsBlackAndWhite()
    {
        var output = Path.Combine(_dir, "out.png");

        // 64x40 turned 90 degrees becomes 40x64; maxWidth 20 then halves both sides, which gives
        // 20x32.
        var result = await _service.ConvertImageAsync(MakePng(), output, "PNG", convertToBlackAndWhite: true,
            rotation: RotationType.Rotate90Clockwise, maxWidth: 20);

        Assert.True(result.Success, result.Message);
        using var image = Image.Load<Rgba32>(output);
        Assert.Equal((20, 32), (image.Width, image.Height));
        // After greyscale conversion, a pixel from the blue area must have equal R, G and B.
        var pixel = image[10, 16];
        Assert.True(pixel.R == pixel.G && pixel.G == pixel.B, $"not grey: {pixel}");
    }

    [Theory]
    [InlineData("PNG", "PNG")]
    [InlineData("JPG", "JPEG")]
    [InlineData("jpeg", "JPEG")]
    [InlineData("GIF", "GIF")]
    [InlineData("BMP", "BMP")]
    [InlineData("WEBP", "Webp")]
    public async Task ConvertImageAsync_WritesEachImageSharpFormat(string target, string detected)
    {
        // The output name takes the target's own extension, for example "jpeg" gives "out.jpg".
        var output = Path.Combine(_dir, "out." + ImageFormats.GetFileExtension(target));

        var result = await _service.ConvertImageAsync(MakePng(), output, target);

        Assert.True(result.Success, result.Message);
        // The expected name is the one ImageSharp reports when it reads the file, not the target
        // string, so "JPG" and "jpeg" both show up as "JPEG".
        Assert.Equal(detected, Image.DetectFormat(output).Name);
        using var image = _service.LoadImage(output);
        Assert.Equal((64, 40), (image.Width, image.Height));
    }

    [Fact]
    public async Task ConvertImageAsync_WritesIcoAs32x32PaddedAndReadsItBack()
    {
        var ico = Path.Combine(_dir, "out.ico");
        var back = Path.Combine(_dir, "back.png");

        // The ICO is then converted back to PNG, so this also checks that the service can read its
        // own icons.
        Assert.True((await _service.ConvertImageAsync(MakePng(), ico, "ICO")).Success);
        var result = await _service.ConvertImageAsync(ico, back, "PNG");

        Assert.True(result.Success, result.Message);
        using var image = Image.Load<Rgba32>(back);
        // 64x40 fits into the 32x32 icon at half size, 32x20, and the 12 spare rows stay
        // transparent.
        Assert.Equal((32, 32), (image.Width, image.Height));
        Assert.Equal(0, image[16, 0].A);   // padding above the 32x20 picture
        Assert.Equal(255, image[16, 16].A);
    }

    [Fact]
    public async Task ConvertImageAsync_WritesSvgWithTheImageAsBase64Png()
    {
        var output = Path.Combine(_dir, "out.svg");

        var result = await _service.ConvertImageAsync(MakePng(), output, "SVG");

        Assert.True(result.Success, result.Message);
        var svg = File.ReadAllText(output);
        Assert.Contains("width=\"64\" height=\"40\"", svg);
        // Takes the embedded data URI payload, up to the closing quote, and decodes it to check
        // that it is a full-size PNG.
        var base64 = Regex.Match(svg, "data:image/png;base64,([^\"]+)").Groups[1].Value;
        using var image = Image.Load(Convert.FromBase64String(base64), out var format);
        Assert.Equal("PNG", format.Name);
        Assert.Equal((64, 40), (image.Width, image.Height));
    }

    [Theory]
    [InlineData(RotationType.Rotate90Clockwise, 39, 0)]
    [InlineData(RotationType.Rotate90CounterClockwise, 0, 63)]
    [InlineData(RotationType.Rotate180, 63, 39)]
    [InlineData(RotationType.FlipHorizontal, 63, 0)]
    [InlineData(RotationType.FlipVertical, 0, 39)]
    public void Rotation_MovesTheCornerPixelWhereItBelongs(RotationType rotation, int x, int y)
    {
        using var original = Image.Load(MakePng());

        using var preview = _service.GenerateFormatPreview(original, "PNG", rotation: rotation).CloneAs<Rgba32>();

        Assert.Equal(Color.Red.ToPixel<Rgba32>(), preview[x, y]);
    }

    [Theory]
    [InlineData(16, 0, 16, 10)]
    [InlineData(0, 10, 16, 10)]
    [InlineData(32, 10, 16, 10)]
    [InlineData(100, 100, 64, 40)]
    public void MaxDimensions_DownscaleOnlyAndKeepTheAspectRatio(int maxWidth, int maxHeight, int width, int height)
    {
        using var original = Image.Load(MakePng());

        using var preview = _service.GenerateFormatPreview(original, "PNG", maxWidth: maxWidth, maxHeight: maxHeight);

        Assert.Equal((width, height), (preview.Width, preview.Height));
    }

    [Fact]
    public async Task ConvertImageToBytesAsync_ReturnsBytesFileNameAndContentType()
    {
        await using var heic = File.OpenRead(Heic);
        var result = await _service.ConvertImageToBytesAsync(heic, ".heic", "photo.heic", "JPEG");

        Assert.True(result.Success, result.Message);
        // The output name keeps the input's base name with the target extension; with an empty
        // name the test expects "converted" plus that extension.
        Assert.Equal(("photo.jpg", "image/jpeg"), (result.FileName, result.ContentType));
        using var image = Image.Load(result.Data, out var format);
        Assert.Equal("JPEG", format.Name);
        Assert.Equal((16, 8), (image.Width, image.Height));

        await using var png = File.OpenRead(MakePng());
        var unnamed = await _service.ConvertImageToBytesAsync(png, ".png", "", "WEBP");
        Assert.Equal(("converted.webp", "image/webp"), (unnamed.FileName, unnamed.ContentType));
    }

    [Fact]
    public async Task ConvertBatchAsync_CountsResultsNamesOutputsAndReportsProgress()
    {
        // The missing file sits in the middle, so the test shows that one failure neither stops
        // the batch nor shifts the numbering of later files.
        var inputs = new List<string> { MakePng("a.png"), Path.Combine(_dir, "missing.png"), MakePng("c.png") };
        var outputDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        var reports = new List<BatchProgress>();

        var result = await _service.ConvertBatchAsync(inputs, outputDir, "GIF", progress: new ListProgress(reports.Add));

        Assert.Equal((3, 2, 1), (result.TotalFiles, result.SuccessfulCount, result.FailedCount));
        Assert.Equal(new[] { true, false, true }, result.Results.Select(r => r.Success));
        Assert.Equal(new[] { "a.gif", "c.gif" }, Directory.GetFiles(outputDir).Select(Path.GetFileName).Order());
        // CurrentFile counts from 1, and only the last report is marked complete.
        Assert.Equal(new[] { 1, 2, 3 }, reports.Select(p => p.CurrentFile));
        Assert.Equal(new[] { false, false, true }, reports.Select(p => p.IsCompleted));
        Assert.Equal("missing.png", reports[1].CurrentFileName);
    }

    [Fact]
    public async Task ConvertBatchAsync_StopsWhenCancelled()
    {
        var inputs = new List<string> { MakePng("a.png"), MakePng("b.png"), MakePng("c.png") };
        using var cancel = new CancellationTokenSource();

        // The first report cancels the token, so the batch must stop before the second file: one
        // result, and no b.bmp.
        var result = await _service.ConvertBatchAsync(inputs, _dir, "BMP",
            progress: new ListProgress(_ => cancel.Cancel()), cancellationToken: cancel.Token);

        Assert.Single(result.Results);
        Assert.False(File.Exists(Path.Combine(_dir, "b.bmp")));
    }

    [Fact]
    public void LoadImage_FromStreamUsesTheExtensionOnlyForHeicAndIco()
    {
        using (var heic = File.OpenRead(Heic))
        using (var image = _service.LoadImage(heic, "HEIF"))
            Assert.Equal((16, 8), (image.Width, image.Height));

        using var png = File.OpenRead(MakePng());
        // The data is PNG but the hint says .jpg; the image must still load, because for this
        // format the contents decide and not the hint.
        using var detected = _service.LoadImage(png, ".jpg");
        Assert.Equal((64, 40), (detected.Width, detected.Height));
    }

    [Fact]
    public void GeneratePreview_RoundTripsThroughTheTargetAndLeavesTheOriginalAlone()
    {
        using var original = Image.Load<Rgba32>(MakePng());

        using var jpeg = _service.GenerateFormatPreview(original, "JPG").CloneAs<Rgba32>();
        // With a 16-pixel width limit the ICO preview must come back as a 16x10 PNG and not as a
        // 32x32 padded icon.
        using var ico = Image.Load(_service.GeneratePreviewPngBytes(original, "ICO", maxWidth: 16), out var format);

        Assert.NotEqual(Color.Red.ToPixel<Rgba32>(), jpeg[0, 0]); // JPEG blurs the lone red pixel
        Assert.Equal("PNG", format.Name);
        Assert.Equal((16, 10), (ico.Width, ico.Height));          // no 32x32 icon: ICO skips the round trip
        Assert.Equal((64, 40), (original.Width, original.Height));
        Assert.Equal(Color.Red.ToPixel<Rgba32>(), original[0, 0]);
    }

    [Fact]
    public async Task ConvertImageAsync_ReturnsAndLogsErrorsInsteadOfThrowing()
    {
        var input = MakePng();

        // Three failure kinds: an unsupported target, an unreadable input and a token that is
        // already cancelled. The test expects none of them to throw.
        var unsupported = await _service.ConvertImageAsync(input, Path.Combine(_dir, "out.tiff"), "TIFF");
        var missing = await _service.ConvertImageAsync(Path.Combine(_dir, "missing.png"), Path.Combine(_dir, "m.png"), "PNG");
        var cancelled = await _service.ConvertImageAsync(input, Path.Combine(_dir, "c.png"), "PNG",
            cancellationToken: new CancellationToken(true));

        Assert.Equal((false, "Error: Unsupported format: TIFF"), (unsupported.Success, unsupported.Message));
        Assert.False(missing.Success);
        Assert.StartsWith("Error: ", missing.Message);
        Assert.Equal((false, "Conversion cancelled"), (cancelled.Success, cancelled.Message));
        Assert.False(File.Exists(Path.Combine(_dir, "c.png")));
        // Only the two real errors carry exceptions at Error level; cancelling is logged once as a
        // warning.
        Assert.Equal(2, _logged.Count(e => e.Level == LogEventLevel.Error && e.Exception != null));
        Assert.Single(_logged, e => e.Level == LogEventLevel.Warning);
    }

    [Fact]
    public async Task ConvertImageToBytesAsync_ReturnsAndLogsErrorsInsteadOfThrowing()
    {
        await using var png = File.OpenRead(MakePng());

        var unsupported = await _service.ConvertImageToBytesAsync(png, ".png", "in.png", "TIFF");
        // The same stream is passed again. This call is already cancelled, so the test only checks
        // the result message.
        var cancelled = await _service.ConvertImageToBytesAsync(png, ".png", "in.png", "PNG",
            cancellationToken: new CancellationToken(true));

        // A failed byte conversion returns no data.
        Assert.Equal((false, "Error: Unsupported format: TIFF", null), (unsupported.Success, unsupported.Message, unsupported.Data));
        Assert.Equal((false, "Conversion cancelled"), (cancelled.Success, cancelled.Message));
        Assert.Single(_logged, e => e.Level == LogEventLevel.Error);
        Assert.Single(_logged, e => e.Level == LogEventLevel.Warning);
    }

    private sealed class ListSink(List<LogEvent> events) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => events.Add(logEvent);
    }

    // Reports at once, on the caller's thread, unlike Progress<T>.
    private sealed class ListProgress(Action<BatchProgress> report) : IProgress<BatchProgress>
    {
        public void Report(BatchProgress value) => report(value);
    }
}
