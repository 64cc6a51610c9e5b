/*
 * Reads hardware identifiers through WMI and the machine GUID from the 64-bit registry view.
 */
namespace CaldeDor.Core.V2;
using System.IO;
using System.Management;
using Microsoft.Win32;
public interface IDeviceFingerprintProvider{IReadOnlyDictionary<string,IEnumerable<string>> ReadSignals();string? ReadMachineFallback();}
public sealed class WindowsFingerprintProvider:IDeviceFingerprintProvider
{
    public IReadOnlyDictionary<string,IEnumerable<string>> ReadSignals()=>new Dictionary<string,IEnumerable<string>>{["uuid"]=Read("Win32_ComputerSystemProduct","UUID"),["board"]=Read("Win32_BaseBoard","SerialNumber"),["bios"]=Read("Win32_BIOS","SerialNumber"),["cpu"]=Read("Win32_Processor","ProcessorId")};
    /// <summary>
    /// A query that fails with a listed exception yields no values. A null property becomes "",
    /// which normalization then drops.
    /// </summary>
    private static string[] Read(string table,string property){try{using var searcher=new ManagementObjectSearcher("SELECT "+property+" FROM "+table);using var results=searcher.Get();var values=new List<string>();foreach(ManagementObject item in results){using var _=item;values.Add(item[property]?.ToString()??"");}return values.ToArray();}catch(Exception exception) when(exception is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException){return[];}}
    /// <summary>
    /// The explicit 64-bit view reads the same key from both 32-bit and 64-bit processes, and
    /// access or IO failures return null.
    /// </summary>
    public string? ReadMachineFallback(){try{using var hive=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var key=hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");return key?.GetValue("MachineGuid") as string;}catch(Exception exception) when(exception is UnauthorizedAccessException or System.Security.SecurityException or IOException){return null;}}
}
