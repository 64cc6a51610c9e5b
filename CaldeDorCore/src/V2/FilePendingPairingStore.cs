/*
 * Persists at most one pending pairing id as a JSON object holding only pairing_id. An absent file
 * reads as null, any other bad state throws, and Clear deletes the file.
 */
namespace CaldeDor.Core.V2;
using System.IO;
using System.Text.Json;

public interface IPendingPairingStore
{
    string? Read();
    void Write(string id);
    void Clear();
}

public sealed class FilePendingPairingStore : IPendingPairingStore
{
    private readonly string _path;
    public FilePendingPairingStore(string? root = null) => _path = Path.Combine(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENNENEX", "CaldeDor", "V2"), "pending-pairing.dat");
    public string? Read() {
        var read = FileLicenseStore.Read(_path);
        if (read.Status == StoreReadStatus.Absent) return null;
        if (read.Status != StoreReadStatus.Present) throw new InvalidDataException("Invalid pending pairing.");
        using var document = StrictJson.Parse(read.Envelope);
        // Restricts the root to exactly the pairing_id field before it is read.
        StrictJson.Fields(document.RootElement, "pairing_id");
        var value = document.RootElement.GetProperty("pairing_id").GetString();
        // The round-trip comparison accepts only the exact hyphenated lowercase GUID text that
        // ToString("D") produces, so an uppercase form is rejected.
        if (!Guid.TryParseExact(value, "D", out var id) || id.ToString("D") != value) throw new InvalidDataException("Invalid pending pairing.");
        return value;
    }
    public void Write(string id) {
        if (!Guid.TryParseExact(id, "D", out _)) throw new InvalidDataException("Invalid pairing.");
        FileLicenseStore.Write(_path, JsonSerializer.Serialize(new { pairing_id = id }));
    }
    public void Clear() { if (File.Exists(_path)) File.Delete(_path); }
}
