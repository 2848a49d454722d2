/*
 * Stand-in helper programs for DradaTo. The build copies this one program to DradaTo.Core.exe,
 * DradaTo.AdapterTest.exe and DradaTo.Update.exe; the name it was started under picks which one
 * it plays.
 */
namespace DradaTo.Stubs;

static class Program
{
    static async Task<int> Main(string[] args) => Path.GetFileNameWithoutExtension(Environment.ProcessPath) switch
    {
        "DradaTo.Core" => await Core.Run(args),
        "DradaTo.AdapterTest" => AdapterTest.Run(args),
        "DradaTo.Update" => Update.Run(args),
        _ => 2
    };
}
