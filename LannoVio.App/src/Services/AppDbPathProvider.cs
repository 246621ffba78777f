/*
 * Resolves the database file path inside the app data directory, creating that directory once at
 * construction.
 */
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services;

public sealed class AppDbPathProvider
{
    public string DbPath { get; }

    public AppDbPathProvider()
    {
        var dir = FileSystem.AppDataDirectory;
        Directory.CreateDirectory(dir);
        DbPath = Path.Combine(dir, "translator.db");
    }
}
