// Stand-in for the SharePodLib library and the iPod itself, with only what the connector calls.
// A device is a folder: the setting SHAREPODLIB_DEVICES names the folder whose sub-folders holding
// iPod_Control are the connected devices, and each keeps its database in
// iPod_Control/iTunes/iTunesDB.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SharePodLib.Parsers.iTunesDB;

namespace SharePodLib
{
    public enum IPodLoadAction { Full }

    [XmlRoot("iPod")]
    public class IPod
    {
        public const string DevicesSetting = "SHAREPODLIB_DEVICES";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(IPod));
        private static readonly List<string> ejected = new List<string>();
        private int locks;

        public DeviceInfo DeviceInfo;
        public TrackList Tracks = new TrackList();
        public PlaylistList Playlists = new PlaylistList();

        [XmlIgnore]
        public IPodFileSystem FileSystem { get; private set; }
        public bool IsWritable => DeviceInfo.IsWritable;
        public int DatabaseVersion => DeviceInfo.DatabaseVersion;
        private string ITunesFolder => ITunesFolderOf(FileSystem.DriveLetter);

        private static string ITunesFolderOf(string driveLetter)
        {
            return Path.Combine(driveLetter, "iPod_Control", "iTunes");
        }

        public static List<IPod> GetAllConnectedIPods(IPodLoadAction loadAction)
        {
            return DeviceFolders().Select(Load).ToList();
        }

        // The device folders present now, less those ejected by this process.
        internal static List<string> DeviceFolders()
        {
            string folder = Environment.GetEnvironmentVariable(DevicesSetting);
            if (folder == null)
                return new List<string>();
            lock (ejected)
                return Directory.GetDirectories(Path.GetFullPath(folder)).Order(StringComparer.Ordinal)
                    .Where(d => Directory.Exists(Path.Combine(d, "iPod_Control")) && !ejected.Contains(d)).ToList();
        }

        internal static IPod Load(string driveLetter)
        {
            IPod iPod;
            using (FileStream stream = File.OpenRead(Path.Combine(ITunesFolderOf(driveLetter), "iTunesDB.xml")))
                iPod = (IPod)serializer.Deserialize(stream);
            iPod.FileSystem = new IPodFileSystem(iPod, driveLetter);
            iPod.Tracks.iPod = iPod;
            iPod.Tracks.ForEach(track => track.iPod = iPod);
            iPod.Playlists.iPod = iPod;
            iPod.Playlists.ForEach(playlist => playlist.iPod = iPod);
            return iPod;
        }

        public void SaveChanges()
        {
            using (FileStream stream = File.Create(Path.Combine(ITunesFolder, "iTunesDB.xml")))
                serializer.Serialize(stream, this);
        }

        public void AcquireLock()
        {
            if (locks++ == 0)
                File.WriteAllText(Path.Combine(ITunesFolder, "iTunesLock"), "");
        }

        public void ReleaseLock()
        {
            if (locks > 0 && --locks == 0)
                File.Delete(Path.Combine(ITunesFolder, "iTunesLock"));
        }

        public void Eject()
        {
            lock (ejected)
                ejected.Add(FileSystem.DriveLetter);
        }
    }

    public class IPodFileSystem
    {
        private readonly IPod iPod;

        internal IPodFileSystem(IPod iPod, string driveLetter)
        {
            this.iPod = iPod;
            DriveLetter = driveLetter;
        }

        public string DriveLetter { get; }
        public string Name => Path.GetFileName(DriveLetter);
        public long TotalSize => iPod.DeviceInfo.Capacity;
        public long AvailableFreeSpace => TotalSize - new DirectoryInfo(DriveLetter).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
    }

    public class DeviceInfo
    {
        public string SerialNumber;
        public string Family;
        public int FamilyId;
        public int DatabaseVersion;
        public long Capacity;
        public bool IsWritable;
        public List<ArtworkFormat> SupportedArtworkFormats = new List<ArtworkFormat>();
    }

    public class ArtworkFormat
    {
        public int FormatId;
        public int Width;
        public int Height;
    }

    // What the host sends; Tracks.Add copies it onto the device.
    public class NewTrack
    {
        public string FilePath, Title, Artist, Album, AlbumArtist, Composer, Comments, Genre;
        public uint AlbumTrackCount, Bitrate, DiscNumber, TotalDiscCount, TrackNumber, Year, Length;
        public bool IsVideo;
    }

    public static class SharePodLib
    {
        internal static string LicenceName, LicenceKey;

        public static void SetLicence(string name, string key)
        {
            LicenceName = name;
            LicenceKey = key;
        }
    }

    // Stand-in for the library's licence check: it accepts no name and key.
    public static class SerialNumberHashGenerator
    {
        public static bool VerifyHash(string name, string key)
        {
            return false;
        }
    }
}
