// Rates every song under a folder and prints the difficulty report; optionally writes the CSV.
using Rhythm.Core.Library;
using Rhythm.Core.Rating;

if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: LibraryReport <songs folder> [report.csv]");
    return 2;
}

var folders = SongCache.FindSongFolders(args[0]).ToList();
Console.WriteLine($"{folders.Count} song folders under {args[0]}");
var result = LibraryReport.Run(folders, (done, total) => Console.WriteLine($"rated {done}/{total}"));
Console.WriteLine(LibraryReport.Summary(result));
if (args.Length == 2)
{
    LibraryReport.WriteCsv(result, args[1]);
    Console.WriteLine($"wrote {args[1]}");
}
return 0;
