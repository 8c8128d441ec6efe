using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>Reads and atomically replaces a module's install state file (module-install-state.json).</summary>
public static class ModuleInstallStateFile
{
    public static FileStream OpenRead(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public static string ReadAllText(string path)
    {
        using var reader = new StreamReader(OpenRead(path));
        return reader.ReadToEnd();
    }

    public static async Task<string> ReadAllTextAsync(string path, CancellationToken ct)
    {
        using var reader = new StreamReader(OpenRead(path));
        return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Writes beside the target and moves over it, so readers see the old or the new state, never a part.</summary>
    public static async Task WriteAsync(string path, ModuleInstallState state, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        await using (var stream = File.Create(tempPath))
            await JsonSerializer.SerializeAsync(stream, state, ControlPlaneJson.Options, ct).ConfigureAwait(false);
        File.Move(tempPath, path, true);
    }
}
