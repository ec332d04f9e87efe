// Stands in for the NTFS/ReFS volume change journal (the USN journal read through DeviceIoControl
// with FSCTL_QUERY_USN_JOURNAL / FSCTL_READ_USN_JOURNAL, and GetVolumeInformation), Windows
// facilities that cannot be had here. Plain: the changes FileSystemWatcher sees under the watched
// folders are kept as numbered USN records; a drive-letter path "X:\a\b" names "/a/b" off Windows.
// Off Windows GetVolumeInformation answers as the NTFS volume whose journal this provides.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SPIStdEnumLib;

namespace ChangeJournal
{
  /// <summary>
  /// USN reason bits (winioctl.h USN_REASON_*).
  /// </summary>
  public static class UsnReasons
  {
    public const int DataOverwrite = 0x1;
    public const int DataExtend = 0x2;
    public const int FileCreate = 0x100;
    public const int FileDelete = 0x200;
    public const int RenameOldName = 0x1000;
    public const int RenameNewName = 0x2000;
    public const int BasicInfoChange = 0x8000;
    public const int Close = unchecked((int)0x80000000);
  }

  /// <summary>
  /// One change journal record.
  /// </summary>
  public class UsnRecord
  {
    public long Usn;
    public long FileReferenceNumber;
    public long ParentFileReferenceNumber;
    public int Reason;
    public DateTime TimeStamp;
    public string FullPath;
    public FileAttributes Attributes;
  }

  /// <summary>
  /// The change journal of one volume, fed by a FileSystemWatcher per watched folder.
  /// </summary>
  public class UsnJournal : IDisposable
  {
    private readonly object m_Lock = new object();
    private readonly List<UsnRecord> m_Records = new List<UsnRecord>();
    private readonly Dictionary<string, FileSystemWatcher> m_Watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> m_FRNs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    private long m_NextUsn = 8;

    public UsnJournal() { JournalId = DateTime.UtcNow.ToFileTimeUtc(); }

    public long JournalId { get; }
    public long FirstUsn { get { lock (m_Lock) { return m_Records.Count == 0 ? m_NextUsn : m_Records[0].Usn; } } }
    public long NextUsn { get { lock (m_Lock) { return m_NextUsn; } } }

    /// <summary>Raised after each record is written.</summary>
    public event Action<UsnRecord> RecordWritten;

    /// <summary>Path on this machine for a Windows path of the volume.</summary>
    public static string LocalPath(string WindowsPath)
    {
      if (Path.DirectorySeparatorChar == '\\' || WindowsPath.Length < 2 || WindowsPath[1] != ':')
        return WindowsPath;
      return "/" + WindowsPath.Substring(2).Replace('\\', '/').Trim('/');
    }

    /// <summary>GetVolumeInformation's answer: the real one on Windows, elsewhere that of the NTFS volume whose journal this provides.</summary>
    public static bool GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, int nVolumeNameSize, ref int lpVolumeSerialNumber, ref int lpMaximumComponentLength, ref WinAPIs.FileSystemFeature lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize)
    {
      if (Path.DirectorySeparatorChar == '\\')
        return WinAPIs.GetVolumeInformation(lpRootPathName, lpVolumeNameBuffer, nVolumeNameSize, ref lpVolumeSerialNumber, ref lpMaximumComponentLength, ref lpFileSystemFlags, lpFileSystemNameBuffer, nFileSystemNameSize);
      if (!Directory.Exists(LocalPath(lpRootPathName)))
        return false;
      lpVolumeSerialNumber = lpRootPathName.ToUpperInvariant()[0];
      lpMaximumComponentLength = 255;
      lpFileSystemNameBuffer.Append("NTFS");
      return true;
    }

    /// <summary>Starts recording changes under a folder (with its subfolders).</summary>
    public void Watch(string Folder)
    {
      lock (m_Lock)
      {
        if (m_Watchers.ContainsKey(Folder)) return;
        var Watcher = new FileSystemWatcher(Folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.Attributes };
        Watcher.Created += (s, e) => Write(e.FullPath, UsnReasons.FileCreate | UsnReasons.Close);
        Watcher.Changed += (s, e) => Write(e.FullPath, UsnReasons.DataOverwrite | UsnReasons.Close);
        Watcher.Deleted += (s, e) => Write(e.FullPath, UsnReasons.FileDelete | UsnReasons.Close);
        Watcher.Renamed += (s, e) => { Write(e.OldFullPath, UsnReasons.RenameOldName); Write(e.FullPath, UsnReasons.RenameNewName | UsnReasons.Close); };
        Watcher.EnableRaisingEvents = true;
        m_Watchers.Add(Folder, Watcher);
      }
    }

    /// <summary>Stops recording changes under a folder.</summary>
    public void Unwatch(string Folder)
    {
      lock (m_Lock)
      {
        if (m_Watchers.TryGetValue(Folder, out FileSystemWatcher Watcher))
        {
          Watcher.Dispose();
          m_Watchers.Remove(Folder);
        }
      }
    }

    /// <summary>Records from StartUsn on, at most MaxRecords.</summary>
    public List<UsnRecord> Read(long StartUsn, int MaxRecords)
    {
      lock (m_Lock)
      {
        List<UsnRecord> Found = m_Records.FindAll(r => r.Usn >= StartUsn);
        if (Found.Count > MaxRecords) Found.RemoveRange(MaxRecords, Found.Count - MaxRecords);
        return Found;
      }
    }

    private void Write(string FullPath, int Reason)
    {
      UsnRecord Rec;
      lock (m_Lock)
      {
        Rec = new UsnRecord { Usn = m_NextUsn, Reason = Reason, TimeStamp = DateTime.UtcNow, FullPath = FullPath,
          FileReferenceNumber = FRN(FullPath), ParentFileReferenceNumber = FRN(Path.GetDirectoryName(FullPath)) };
        if ((Reason & UsnReasons.FileDelete) == 0 && (File.Exists(FullPath) || Directory.Exists(FullPath)))
          Rec.Attributes = File.GetAttributes(FullPath);
        m_NextUsn += 8;
        m_Records.Add(Rec);
      }
      RecordWritten?.Invoke(Rec);
    }

    private long FRN(string FullPath)
    {
      if (!m_FRNs.TryGetValue(FullPath ?? "", out long Id))
      {
        Id = m_FRNs.Count + 0x10000;
        m_FRNs.Add(FullPath ?? "", Id);
      }
      return Id;
    }

    public void Dispose()
    {
      lock (m_Lock)
      {
        foreach (FileSystemWatcher Watcher in m_Watchers.Values)
          Watcher.Dispose();
        m_Watchers.Clear();
      }
    }
  }
}
