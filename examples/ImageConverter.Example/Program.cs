// Converts the given files to one format in an output folder:
//   dotnet run --project examples/ImageConverter.Example -- WEBP out photo1.png photo2.heic
using ImageConverter.Core;
using Serilog;

// Needs a format, an output folder and at least one input file; anything shorter prints usage and
// exits with 1.
if (args.Length < 3)
{
    Console.WriteLine("Usage: ImageConverter.Example <format> <output folder> <input file>...");
    return 1;
}

using var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var service = new ImageConverterService(logger);
// Makes sure the output folder exists before the batch writes into it. This is a no-op if the
// folder is already there.
Directory.CreateDirectory(args[1]);

var batch = await service.ConvertBatchAsync(args.Skip(2).ToList(), args[1], args[0], progress: new ConsoleProgress());

foreach (var result in batch.Results)
    Console.WriteLine($"{result.InputPath}: Success={result.Success} {result.Message}");
Console.WriteLine($"{batch.SuccessfulCount} succeeded, {batch.FailedCount} failed");
// Exits with 0 even when some files failed; failures show only in the printed counts.
return 0;

// Prints each file as it is done (Progress<T> would print later, on the thread pool).
class ConsoleProgress : IProgress<BatchProgress>
{
    public void Report(BatchProgress p) => Console.WriteLine($"{p.CurrentFile}/{p.TotalFiles} {p.CurrentFileName}");
}
