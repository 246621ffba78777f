using System.Text.Json;

namespace LannoVio.Azure;

/// <summary>
/// Reads <see cref="AzureServiceOptions"/> from the "Azure" section of appsettings.local.json in the
/// app's base directory; a missing file or section gives the defaults.
/// </summary>
public static class AzureOptionsLoader
{
    public static async Task<AzureServiceOptions> LoadAsync()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.local.json");
        if (!File.Exists(path))
        {
            return new AzureServiceOptions();
        }

        await using FileStream stream = File.OpenRead(path);
        using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("Azure", out JsonElement azure)
            ? azure.Deserialize<AzureServiceOptions>() ?? new AzureServiceOptions()
            : new AzureServiceOptions();
    }
}
