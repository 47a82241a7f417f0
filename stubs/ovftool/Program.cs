/*
 * Stand-in for VMware's ovftool, which cannot be had on a build machine; written from
 * VmwareService.ImportOvaAsync, its caller. Usage: ovftool --name=<name> <source.ova> <target.vmx>.
 * It reads the .ova as a tar, takes vmx-NN from the .ovf's VirtualSystemType, prints
 * "Disk progress: NN%" as it walks the archive and writes the target .vmx (creating its folder).
 * Bad input gives a message on stderr and exit code 1.
 */
using System.Formats.Tar;
using System.Text.RegularExpressions;

if (args.Length != 3 || !args[0].StartsWith("--name=") || args[0].Length == "--name=".Length)
{
    Console.Error.WriteLine("Error: usage: ovftool --name=<name> <source.ova> <target.vmx>");
    return 1;
}
var name = args[0]["--name=".Length..];
try
{
    string? ovf = null;
    using (var stream = File.OpenRead(args[1]))
    using (var reader = new TarReader(stream))
    {
        while (reader.GetNextEntry() is { } entry)
        {
            if (ovf is null && entry.DataStream is not null && entry.Name.EndsWith(".ovf", StringComparison.OrdinalIgnoreCase))
                ovf = new StreamReader(entry.DataStream).ReadToEnd();
            Console.WriteLine($"Disk progress: {(stream.Length == 0 ? 100 : stream.Position * 100 / stream.Length)}%");
        }
    }
    if (ovf is null) throw new InvalidDataException($"no .ovf descriptor in {args[1]}");
    var hw = Regex.Match(ovf, @"VirtualSystemType>[^<]*?vmx-(\d+)");
    if (!hw.Success) throw new InvalidDataException("no vmx-NN VirtualSystemType in the .ovf");

    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2]))!);
    File.WriteAllLines(args[2], [".encoding = \"UTF-8\"", $"displayName = \"{name}\"", $"virtualHW.version = \"{int.Parse(hw.Groups[1].Value)}\""]);
    Console.WriteLine("Disk progress: 100%");
    Console.WriteLine($"Completed successfully: {args[2]}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Error: {ex.Message.TrimEnd('.')}");
    return 1;
}
