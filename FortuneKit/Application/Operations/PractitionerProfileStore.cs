/*
 * Keeps the practitioner profile as indented JSON at one file path. Load falls back to the
 * product's default profile when the file is missing or unreadable; Save lets I/O errors reach
 * the caller.
 */
using System.Text.Json;

namespace FortuneKit.Application.Operations;

public interface IPractitionerProfileStore
{
    PractitionerProfile Load();
    void Save(PractitionerProfile profile);
}

public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaultProfile) : IPractitionerProfileStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public PractitionerProfile Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PractitionerProfile>(File.ReadAllText(path), Options) ?? defaultProfile
                : defaultProfile;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return defaultProfile;
        }
    }

    public void Save(PractitionerProfile profile)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));
    }
}
