using System.Text.Json;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

/// <summary>
/// Keeps the enrolment beside the label settings; no file means this computer is not enrolled.
/// </summary>
public static class AgentConfigStore
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelsaLio");

    private static readonly string FilePath = Path.Combine(DirectoryPath, "agent.json");

    public static async Task<AgentConfiguration?> LoadAsync()
    {
        if (!File.Exists(FilePath)) return null;

        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<AgentConfiguration>(stream, Wire.Json);
    }

    public static async Task SaveAsync(AgentConfiguration configuration)
    {
        Directory.CreateDirectory(DirectoryPath);
        // Written aside and moved over the old file, so a crash never leaves half a secret behind.
        var temporaryPath = $"{FilePath}.{Guid.NewGuid():N}.tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, configuration, Wire.Json);
            await stream.FlushAsync();
        }
        File.Move(temporaryPath, FilePath, true);
    }

    public static void Delete() => File.Delete(FilePath);
}
