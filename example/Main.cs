using System.IO;

// Example: dotnet run --project example -- IN OUT
File.WriteAllBytes (args[1], PackageDecompressor.Decompress (File.ReadAllBytes (args[0])));
