/*
 * Stand-in for DradaTo.Update.exe, the updater. Packages are files named DradaTo-<version>.zip in
 * an "updates" folder beside it; with no such folder updates are unconfigured. --check compares the
 * newest package with the version of DradaTo.dll beside it, --install HASH checks that a package
 * has that SHA-256. It installs nothing.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace DradaTo.Stubs;

static class Update
{
    static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "updates");
    internal static int Run(string[] args)
    {
        var packages = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "DradaTo-*.zip")
            .Select(path => (Path: path, Version: Version.TryParse(Path.GetFileNameWithoutExtension(path)["DradaTo-".Length..], out var v) ? v : null))
            .Where(p => p.Version is not null).OrderByDescending(p => p.Version).ToArray() : null;
        switch (args)
        {
            case ["--check"] when packages is null: Console.WriteLine(JsonSerializer.Serialize(new { status = "unconfigured" })); return 0;
            case ["--check"]:
                var app = Path.Combine(AppContext.BaseDirectory, "DradaTo.dll");
                var current = File.Exists(app) ? AssemblyName.GetAssemblyName(app).Version! : new Version(0, 0);
                if (packages.Length == 0 || packages[0].Version! <= current) { Console.WriteLine(JsonSerializer.Serialize(new { status = "current" })); return 0; }
                Console.WriteLine(JsonSerializer.Serialize(new { status = "available", sha256 = Hash(packages[0].Path), version = packages[0].Version!.ToString(3) }));
                return 0;
            case ["--install", var hash]: return packages?.Any(p => Hash(p.Path) == hash) == true ? 0 : 1;
            default: return 2;
        }
    }
    static string Hash(string path) { using var file = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(file)); }
}
