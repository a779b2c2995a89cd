using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using SharePodLib;
using TalleBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test copies the sample device into a folder of its own and points the device setting
    /// at it; the tests stay in this one class so that no two share the setting at once. Every
    /// connector hooks the static device events, so each gets a notification object.
    /// </summary>
    public class BradevexIpodConnectorTests : IDisposable, IBradevexIPodNotificationObject
    {
        /// <summary>
        /// TempFile writes loose files here. They are never taken for devices, because only
        /// sub-folders holding iPod_Control count as devices.
        /// </summary>
        private readonly string devices = Directory.CreateTempSubdirectory().FullName;
        private readonly string device;
        private readonly ConcurrentQueue<string> notices = new ConcurrentQueue<string>();

        public BradevexIpodConnectorTests()
        {
            device = AddDevice("SampleIPod");
            // A connector reads this setting when it is constructed, so the setting must be in
            // place before Connect or new BradevexIpodConnector.
            Environment.SetEnvironmentVariable(IPod.DevicesSetting, devices);
        }

        public void Dispose()
        {
            // Recursive, so the device copies and temporary files go with it. An ejected folder
            // stays in IPod's static list, which does no harm because the next test's folder has
            // another name.
            Directory.Delete(devices, true);
        }

        void IBradevexIPodNotificationObject.NotifyClient(IBradevexIPDataNotification notification, string data)
        {
            notices.Enqueue(notification + " " + data);
        }

        /// <summary>
        /// Copies only files, creating each one's folder on the way, so empty folders of the sample
        /// are not copied. File.Copy throws if the name was already used in this test.
        /// </summary>
        private string AddDevice(string name)
        {
            string sample = Path.Combine(AppContext.BaseDirectory, "SampleDevices", "SampleIPod");
            string folder = Path.Combine(devices, name);
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        private string DeviceFile(string path)
        {
            return Path.Combine(device, "iPod_Control", path);
        }

        // Begins behind the licence check, which no key passes here.
        private IBradevexIpodConnector Connect()
        {
            BradevexIpodConnector connector = new BradevexIpodConnector();
            connector.SetNotificationObject(this);
            // The name must match the connector's private field exactly. Otherwise GetField
            // returns null and SetValue throws a NullReferenceException.
            typeof(BradevexIpodConnector).GetField("_licensed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connector, true);
            return connector;
        }

        private string TempFile(string name, string text)
        {
            string path = Path.Combine(devices, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static void WriteOTG(string path, params int[] positions)
        {
            BinaryWriter writer = new BinaryWriter(File.Create(path));
            writer.Write("mhpo".ToCharArray());
            // BinaryWriter writes mhpo as four single-byte characters, so with the ints 20, 4,
            // count and 0 the header is exactly 20 bytes. For example, WriteOTG(path, 0, 1, 2)
            // writes 32 bytes: OTGPlaylist reads count 3 at offset 12 and entries at offsets 20,
            // 24 and 28.
            writer.Write(new[] { 20, 4, positions.Length, 0 }.Concat(positions).SelectMany(BitConverter.GetBytes).ToArray());
            writer.Dispose();
        }

        [Fact]
        public void StartLoadsEveryDeviceAndItsOTGPlaylists()
        {
            string second = AddDevice("SecondIPod");
            // Ordinal order puts SampleIPod before SecondIPod (a before e), so this copy is device
            // 1. With no OTGPlaylistInfo, its reading stops at once.
            File.Delete(Path.Combine(second, "iPod_Control", "iTunes", "OTGPlaylistInfo"));
            IBradevexIpodConnector connector = Connect();
            // An empty LastError means the start found every device without failing.
            Assert.Equal("", connector.LastError);
            Assert.Equal(2, connector.NumberOfConnectedDevices());
            Assert.Equal(1, connector.NumberOfOTGPlaylists(0));
            Assert.Equal(0, connector.NumberOfOTGPlaylists(1));
        }

        [Fact]
        public void StartFailureLandsInLastError()
        {
            // Listing a folder that does not exist fails while the connector is constructed, and
            // the failure's message, which names the path, is kept in LastError.
            Environment.SetEnvironmentVariable(IPod.DevicesSetting, Path.Combine(devices, "missing"));
            Assert.Contains("missing", new BradevexIpodConnector().LastError);
        }

        [Fact]
        public void LicenceCheckStaysInForce()
        {
            IBradevexIpodConnector connector = new BradevexIpodConnector();
            connector.SetNotificationObject(this);
            connector.InitControl("Some Name", "SOME-KEY");
            Assert.Equal(0, connector.NumberOfConnectedDevices());
        }

        [Fact]
        public void DeviceArrivalAndRemovalReachTheHost()
        {
            IBradevexIpodConnector connector = Connect();
            connector.SetOwnerWindowHandle();
            string second = AddDevice("SecondIPod");
            // The notice's data is the device folder's full path.
            Assert.True(SpinWait.SpinUntil(() => notices.Contains("IPOD_CONNECTED " + second), 5000));
            Directory.Delete(second, true);
            Assert.True(SpinWait.SpinUntil(() => notices.Contains("IPOD_DISCONNECTED " + second), 5000));
            connector.RemoveListeners();
            AddDevice("ThirdIPod");
            Thread.Sleep(1000);
            // One second is four polls after RemoveListeners. Two notices in all shows that
            // ThirdIPod was never reported and that neither earlier change was reported twice.
            Assert.Equal(2, notices.Count);
        }

        [Fact]
        public void DeviceFacts()
        {
            IBradevexIpodConnector connector = Connect();
            Assert.Equal("SAMPLE00001", connector.DeviceName(0));
            XElement info = XElement.Parse(connector.ExportDeviceInformation(0)).Element("device");
            Assert.Equal("Sample iPod", (string)info.Attribute("drive-name"));
            Assert.Equal(device, (string)info.Attribute("drive-letter"));
            Assert.Equal("SampleIPod", (string)info.Attribute("profile-name"));
            Assert.Equal("Nano", (string)info.Attribute("family"));
            // The sample's capacity, 8388608000, is the value SendingAFileReportsEachError
            // rewrites; it is 8000 × 1048576. Both sizes therefore come in units of 1048576 bytes.
            // The free space, the capacity less the bytes of the device folder's files, falls just
            // short of 8000 and is rounded down to 7999.
            Assert.Equal("8000", (string)info.Attribute("total-size"));
            Assert.Equal("7999", (string)info.Attribute("available-free-space"));
            Assert.Equal(new[] { "1055", "1068" }, info.Descendants("supported-artwork-format").Select(f => (string)f.Attribute("format-id")));
            Assert.Equal(7999, connector.FreeSpaceAvailable(0));
            Assert.True(connector.IsWritable(0));
            Assert.True(connector.SupportsOTG(0));
        }

        [Fact]
        public void ReadingTracks()
        {
            IBradevexIpodConnector connector = Connect();
            Assert.Equal(3, connector.NumberOfTracks(0));
            IBradevexIpodTagHandler track = connector.GetTrack(0, 0);
            // GetTrack follows the order of the track list, so index 0 is the track with id 1.
            Assert.Equal(("First Light", "Sample Artist", 1, 185500, 3, 4), (track.Title, track.Artist, track.ID, track.SongLength, track.Rating, track.PlayedCount));
            Assert.Equal(DeviceFile("Music/T1.mp3"), track.Filename);
            Assert.Equal(new DateTime(2026, 11, 2, 20, 15, 0).ToOADate(), track.LastPlayed);
            Assert.Equal("Third Verse", connector.GetTrackByID(0, 3).Title);
            // Each entry gives the file path, artist, album, title and size; T2.mp3 is 52 bytes.
            Assert.Contains(DeviceFile("Music/T2.mp3") + " Sample Artist Sample Album Second Wind 52 bytes", connector.GetFileList(0));
            Assert.True(connector.TrackExists(0, "First Light", "Sample Artist", "Sample Album", 1, 185));
            // 185500 is 185 whole seconds, so 185 matches and 186 does not.
            Assert.False(connector.TrackExists(0, "First Light", "Sample Artist", "Sample Album", 1, 186));
        }

        [Fact]
        public void SendingAFile()
        {
            IBradevexIpodConnector connector = Connect();
            BradevexIpodTagHandler tags = new BradevexIpodTagHandler { Title = "Chapter One", Artist = "Reader", Album = "Book", CurrentTrack = 1, SongLength = 60000 };
            // Playlist 1 holds two tracks beforehand, so the new track lands at index 2 there, as
            // checked after reloading.
            Assert.Equal(0, connector.SendFileToDevice(0, TempFile("chapter.m4b", "a book"), tags, 1));
            // The sample's ids are 1 to 3, so the new track gets 4.
            Assert.Equal(4, connector.LastAddedTrackID);
            // Saved here so that the second connector, which reads the database file, sees the new
            // track.
            connector.SaveDatabaseChanges(0);

            IBradevexIpodConnector reloaded = Connect();
            Assert.Equal(4, reloaded.NumberOfTracks(0));
            Assert.Equal("Chapter One", reloaded.GetTrackFromPlaylist(0, 1, 2).Title);
            Assert.Equal("a book", File.ReadAllText(reloaded.GetTrackByID(0, 4).Filename));
            Assert.Equal(SharePodLib.Parsers.iTunesDB.MediaType.AudioBook, IPod.GetAllConnectedIPods(IPodLoadAction.Full)[0].Tracks.FindById(4).MediaType);
        }

        [Fact]
        public void SendingAFileReportsEachError()
        {
            IBradevexIpodConnector connector = Connect();
            BradevexIpodTagHandler tags = new BradevexIpodTagHandler { Title = "First Light", Artist = "Sample Artist", Album = "Sample Album", CurrentTrack = 1 };
            // Title, artist, album and track number all match track 1, so the result is 1.
            Assert.Equal(1, connector.SendFileToDevice(0, TempFile("same.mp3", "again"), tags, -1));

            string missing = Path.Combine(devices, "missing.mp3");
            Assert.Equal(3, connector.SendFileToDevice(0, missing, new BradevexIpodTagHandler(), -1));
            Assert.Contains(missing, connector.LastError);

            string database = DeviceFile("iTunes/iTunesDB.xml");
            // Lowers the capacity in the database file to 200 bytes, which leaves less than 100
            // bytes free beside the device's own files. A fresh connector reads the changed file,
            // and the 100-byte send returns 2.
            File.WriteAllText(database, File.ReadAllText(database).Replace("8388608000", "200"));
            Assert.Equal(2, Connect().SendFileToDevice(0, TempFile("big.mp3", new string('x', 100)), new BradevexIpodTagHandler(), -1));
            // None of the three failures left a track behind.
            Assert.Equal(3, Connect().NumberOfTracks(0));
        }

        [Fact]
        public void DeletingTracks()
        {
            IBradevexIpodConnector connector = Connect();
            // An id that is not on the device is passed over without changing anything.
            connector.DeleteTracks(0, "<tracks><track id=\"9\"/></tracks>");
            Assert.Equal(3, connector.NumberOfTracks(0));
            connector.LockDevice(0);
            connector.DeleteTracks(0, "<tracks><track id=\"1\"/><track id=\"3\"/></tracks>");
            // The lock file outlives the deletion; only UnlockDevice removes it.
            Assert.True(File.Exists(DeviceFile("iTunes/iTunesLock")));
            connector.UnlockDevice(0);

            // Reloading shows that the deletion reached the database file with no
            // SaveDatabaseChanges call in between.
            IBradevexIpodConnector reloaded = Connect();
            Assert.Equal("Second Wind", reloaded.GetTrack(0, 0).Title);
            Assert.Equal(1, reloaded.NumberOfTracks(0));
            Assert.False(File.Exists(DeviceFile("Music/T1.mp3")));
            reloaded.GetPlaylistInfo(0, 1, out int numberOfTracks, out string name, out bool isMaster);
            // Playlist 1 held only tracks 3 and 1, so deleting both leaves it empty.
            Assert.Equal(0, numberOfTracks);
        }

        [Fact]
        public void CopyingTracksFromTheDevice()
        {
            IBradevexIpodConnector connector = Connect();
            string destination = Path.Combine(devices, "copies");
            connector.CopyTracksFromDevice(0, "<tracks><track id=\"1\"/><track id=\"3\"/></tracks>", destination);
            // The notices come with Third Verse before First Light, although the XML lists track 1
            // first.
            Assert.Equal(new[] { "IPOD_COPYING_FILE Other Artist - Third Verse", "IPOD_COPYING_FILE Sample Artist - First Light" }, notices);
            connector.CopyTrackFromDevice(0, 2, destination);
            // Each name is track number, artist, title and album, with the file's own extension.
            // Third Verse is track 1 of Other Album and an .m4a file.
            Assert.Equal(new[] { "1 - Other Artist - Third Verse - Other Album.m4a", "1 - Sample Artist - First Light - Sample Album.mp3", "2 - Sample Artist - Second Wind - Sample Album.mp3" },
                Directory.GetFiles(destination).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void Playlists()
        {
            IBradevexIpodConnector connector = Connect();
            Assert.Equal(2, connector.PlaylistsCount(0));
            connector.GetPlaylistInfo(0, 0, out int numberOfTracks, out string name, out bool isMaster);
            Assert.Equal((3, "Sample iPod", true), (numberOfTracks, name, isMaster));
            // Index 0 is the master playlist, and playlist 1 starts with Third Verse.
            Assert.Equal("Third Verse", connector.GetTrackFromPlaylist(0, 1, 0).Title);

            connector.CreateNewPlaylist(0, "Road Trip");
            // LastAddedPlaylistID is the new playlist's index, 2, as GetPlaylistInfo(0, 2, …)
            // below confirms.
            connector.GetPlaylistInfo(0, connector.LastAddedPlaylistID, out numberOfTracks, out name, out isMaster);
            Assert.Equal((0, "Road Trip", false), (numberOfTracks, name, isMaster));
            connector.ChangePlaylistName(0, connector.LastAddedPlaylistID, "Long Road");
            // A fresh connector already counts 3, so creating the playlist wrote to the device at
            // once.
            Assert.Equal(3, Connect().PlaylistsCount(0));
            connector.GetPlaylistInfo(0, 2, out numberOfTracks, out name, out isMaster);
            Assert.Equal("Long Road", name);
            connector.DeletePlaylist(0, 1);
            Assert.Equal(2, Connect().PlaylistsCount(0));
            // Deleting playlist 1 leaves all three tracks on the device.
            Assert.Equal(3, connector.NumberOfTracks(0));
        }

        [Fact]
        public void PlaylistContents()
        {
            IBradevexIpodConnector connector = Connect();
            connector.CopyFilesToPlaylist(0, 1, "<tracks><track id=\"2\"/></tracks>");
            connector.UpdatePlaylistOrder(0, 1, "<tracks><track id=\"2\" position=\"0\"/></tracks>");
            connector.CopyFileToPlaylist(0, 1, 3);
            Func<IBradevexIpodConnector, string> titles = c => string.Join(", ", Enumerable.Range(0, 4).Select(i => c.GetTrackFromPlaylist(0, 1, i).Title));
            // Playlist 1 starts as ids [3, 1]. Adding 2 gives [3, 1, 2]; moving 2 to position 0
            // gives [2, 3, 1]; adding 3 again gives [2, 3, 1, 3], since a track may appear twice.
            Assert.Equal("Second Wind, Third Verse, First Light, Third Verse", titles(connector));

            connector.DeleteTracksFromPlaylist(0, 1, "<tracks><track id=\"1\"/></tracks>");
            // Removing track 1 leaves [2, 3, 3], and this call takes out a single 3, leaving [2,
            // 3].
            connector.DeleteTrackFromPlaylist(0, 1, 3, "<playlists><playlist name=\"Favourites\"/><playlist name=\"None\"/></playlists>");
            connector.GetPlaylistInfo(0, 1, out int numberOfTracks, out string name, out bool isMaster);
            Assert.Equal(2, numberOfTracks);
            Assert.Equal("Second Wind", connector.GetTrackFromPlaylist(0, 1, 0).Title);
            Assert.Equal("Third Verse", connector.GetTrackFromPlaylist(0, 1, 1).Title);
        }

        [Fact]
        public void OTGPlaylists()
        {
            IBradevexIpodConnector connector = Connect();
            Assert.Equal(1, connector.NumberOfOTGPlaylists(0));
            Assert.Equal(2, connector.NumberOfTracksInOTGPlaylist(0, 0));
            // 2 is the stored position in the track list, not an id. Position 2 is the third
            // track, id 3, Third Verse, which is why the copy below starts with it.
            Assert.Equal(2, connector.OTGTrackID(0, 0, 0));
            Assert.Equal("On-The-Go-1", connector.SuggestedOTGName(0));
            connector.CreatePlaylistFromOTG(0, 0, "On-The-Go-1");
            // The name is now taken, so this second playlist becomes Copy of On-The-Go-1 at index
            // 3.
            connector.CreatePlaylistFromOTG(0, 0, "On-The-Go-1");

            IBradevexIpodConnector reloaded = Connect();
            // On-The-Go-1 is in use after the calls above, so the suggestion moves on to 2.
            Assert.Equal("On-The-Go-2", reloaded.SuggestedOTGName(0));
            reloaded.GetPlaylistInfo(0, 3, out int numberOfTracks, out string name, out bool isMaster);
            Assert.Equal((2, "Copy of On-The-Go-1"), (numberOfTracks, name));
            Assert.Equal("Third Verse", reloaded.GetTrackFromPlaylist(0, 2, 0).Title);
            Assert.Equal("First Light", reloaded.GetTrackFromPlaylist(0, 2, 1).Title);
        }

        [Fact]
        public void OTGPlaylistsReadInTurnAndKeepTheirPlaceWhenDeleted()
        {
            WriteOTG(DeviceFile("iTunes/OTGPlaylistInfo_1"), 1);
            WriteOTG(DeviceFile("iTunes/OTGPlaylistInfo_2"), 0, 1, 2);
            // _3 does not exist, so reading stops after _2 and _4 is never read: the base file, _1
            // and _2 make 3.
            WriteOTG(DeviceFile("iTunes/OTGPlaylistInfo_4"), 0);
            IBradevexIpodConnector connector = Connect();
            Assert.Equal(3, connector.NumberOfOTGPlaylists(0));
            connector.DeleteOTGPlaylist(0, 1);
            Assert.False(File.Exists(DeviceFile("iTunes/OTGPlaylistInfo_1")));
            Assert.Equal(0, connector.NumberOfTracksInOTGPlaylist(0, 1));
            Assert.Equal(0, connector.OTGTrackID(0, 1, 0));
            // The deleted playlist keeps index 1 and reports 0 tracks and 0 for a track, so _2
            // stays at index 2. Its entries 0, 1 and 2 give 2 at index 2.
            Assert.Equal(3, connector.NumberOfOTGPlaylists(0));
            Assert.Equal(3, connector.NumberOfTracksInOTGPlaylist(0, 2));
            Assert.Equal(2, connector.OTGTrackID(0, 2, 2));
        }

        [Fact]
        public void Artwork()
        {
            IBradevexIpodConnector connector = Connect();
            // The sample has no artwork yet, so the first image gets id 1 and is copied as
            // Artwork/1.jpg.
            Assert.Equal(1, connector.AddArtFromFile(0, TempFile("cover.jpg", "image"), 1));
            Assert.Equal("image", File.ReadAllText(DeviceFile("Artwork/1.jpg")));
            connector.AddArtFromLink(0, 1, 2);
            // With a missing image, the call for track 2, which was just linked to artwork 1,
            // still returns 1.
            Assert.Equal(1, connector.AddArtFromFile(0, Path.Combine(devices, "missing.jpg"), 2));
            string pictures = TempFile("pictures.xml", "<pictures><picture track=\"3\">" + TempFile("back.png", "other") + "</picture></pictures>");
            connector.AddArtFromXMLFile(0, pictures);
            // The artwork folder already holds one file, so this picture becomes number 2.
            Assert.Equal("other", File.ReadAllText(DeviceFile("Artwork/2.png")));
            // There is no track 9, so the call returns -1.
            Assert.Equal(-1, connector.AddArtFromFile(0, pictures, 9));
        }

        [Fact]
        public void LockingAndEjecting()
        {
            IBradevexIpodConnector connector = Connect();
            connector.LockDevice(0);
            Assert.True(File.Exists(DeviceFile("iTunes/iTunesLock")));
            connector.UnlockDevice(0);
            Assert.False(File.Exists(DeviceFile("iTunes/iTunesLock")));
            connector.EjectDevice(0);
            // Ejecting adds the folder to a list kept for the whole process, so every later
            // connector leaves it out.
            Assert.Equal(0, Connect().NumberOfConnectedDevices());
        }
    }
}
