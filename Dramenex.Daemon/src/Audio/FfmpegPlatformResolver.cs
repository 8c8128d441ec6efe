namespace Dramenex.Daemon.Audio;

/// <summary>
/// Whether the ffmpeg executable the media capabilities (camera, microphone, recording) run is
/// on PATH.
/// </summary>
public static class FfmpegPlatformResolver
{
    public static bool IsFfmpegAvailable()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(directory => File.Exists(Path.Combine(directory, name)));
    }
}
