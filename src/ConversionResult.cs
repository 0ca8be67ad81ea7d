/*
 * Plain result carriers filled by the conversion service: per-file outcomes, in-memory outputs
 * with a download name and media type, batch totals, and progress snapshots reported after each
 * batch item. Failures are reported through Success and Message rather than through exceptions.
 */
namespace ImageConverter.Core;

public class ConversionResult
{
    public string? InputPath { get; set; }
    public string? OutputPath { get; set; }
    public string? Format { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}

public class ConversionBytesResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public byte[]? Data { get; set; }
    /// <summary>
    /// A failed in-memory conversion keeps this default and the content-type default, since only
    /// the success path sets them.
    /// </summary>
    public string FileName { get; set; } = "converted";
    public string ContentType { get; set; } = "application/octet-stream";
}

public class BatchConversionResult
{
    public List<ConversionResult> Results { get; set; } = new();
    public int TotalFiles { get; set; }
    public int SuccessfulCount { get; set; }
    public int FailedCount { get; set; }
}

public class BatchProgress
{
    public int CurrentFile { get; set; }
    public int TotalFiles { get; set; }
    public string? CurrentFileName { get; set; }
    public bool IsCompleted { get; set; }
}
