/*
 * Keeps the signed enrollment envelope in a per-user file, using a sibling .lock file as an
 * exclusive write lock.
 */
namespace CaldeDor.Core.V2;
using System.IO;
public interface IDeviceEnrollmentStore{StoreRead Read();void Write(string signedEnvelope);IDisposable AcquireWriteLock();}
public sealed class FileDeviceEnrollmentStore:IDeviceEnrollmentStore
{
    private readonly string _path;
    public FileDeviceEnrollmentStore(string? root = null) => _path = Path.Combine(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FENNENEX","CaldeDor","V2"),"device-enrollment.dat");
    public StoreRead Read() => FileLicenseStore.Read(_path);
    public void Write(string signedEnvelope) => FileLicenseStore.Write(_path,signedEnvelope);
    /// <summary>
    /// FileShare.None makes a second opener fail while the stream is open, and disposing the
    /// returned stream releases the lock.
    /// </summary>
    public IDisposable AcquireWriteLock(){Directory.CreateDirectory(Path.GetDirectoryName(_path)!);return new FileStream(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
}
