/*
 * Exposes connected iPods to a COM client through SharePodLib: device details, tracks and
 * playlists, uploading and exporting files, artwork, and on-the-go playlists. The constructor
 * loads the devices once into iPods and reads each device's on-the-go playlists into
 * deviceOTGPlaylists in the same order, so a deviceIndex picks the same device in both lists.
 * Connect and disconnect events are only forwarded to the client's notification object; neither
 * list is rebuilt. Most public members return a default or do nothing until InitControl accepts a
 * name and key. Methods taking an XML list read track IDs from each track element's first
 * attribute, edit the in-memory database and mostly save at once, while SendFileToDevice, the
 * artwork calls, CopyFileToPlaylist and DeleteTrackFromPlaylist leave saving to
 * SaveDatabaseChanges.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Text;

namespace TalleBex
{
    /// <summary>
    /// COM-creatable class with a fixed GUID and ProgId; ClassInterfaceType.None means COM clients
    /// reach it only through the interfaces it implements.
    /// </summary>
    [Guid("F7937E8F-F474-43b3-A78C-1F32EA7A3CB2")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Bradevex.IPodConnector")]
    public class BradevexIpodConnector:IBradevexIpodConnector
    {
        /// <summary>
        /// Win32 lookup of a top-level window by class name, used by SetOwnerWindowHandle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Result codes returned by SendFileToDevice; only ERR_OTHER_ERROR also fills LastError.
        /// </summary>
        private const int ERR_OK=0;
        private const int ERR_TRACK_EXISTS=1;
        private const int ERR_NO_SPACE=2;
        private const int ERR_OTHER_ERROR=3;

        /// <summary>
        /// Both values are passed to SharePodLib.SetLicence in the constructor before any device is
        /// loaded.
        /// </summary>
        internal const string licName = "Bradevex Software GBG HB";
        internal const string licKey = "YOUR_SHAREPODLIB_LICENCE_KEY";


        /// <summary>
        /// Set only by InitControl; while false, most public members return 0, false, null or an
        /// empty string, or do nothing.
        /// </summary>
        private bool _licensed=false;

        /// <summary>
        /// Index produced by the latest CreateNewPlaylist, read through LastAddedPlaylistID.
        /// </summary>
        private int lastAddedPlaylistID;
        /// <summary>
        /// Set by SendFileToDevice to the new track's ID, or -1 when Add returns null; an add that
        /// throws leaves it unchanged.
        /// </summary>
        private int lastAddedTrackID;
        /// <summary>
        /// Message of the latest caught failure; only SendFileToDevice clears it, so an old message
        /// can outlive later successful calls.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Devices found at construction; every deviceIndex parameter indexes this list, and the
        /// connect and disconnect handlers never change it.
        /// </summary>
        private List<SharePodLib.IPod> iPods;
        /// <summary>
        /// Null until SetNotificationObject; every use checks for null first.
        /// </summary>
        private IBradevexIPodNotificationObject internalNotificationObject;
        /// <summary>
        /// One entry per device, added in the same order as iPods.
        /// </summary>
        private List<DeviceOTGPlaylist> deviceOTGPlaylists;

        public BradevexIpodConnector()
        {
            deviceOTGPlaylists = new List<DeviceOTGPlaylist>();

            // The library licence is set before GetAllConnectedIPods, the first call that touches
            // a device.
            SharePodLib.SharePodLib.SetLicence(licName, licKey);

            lastError=string.Empty;

            try
            {
                iPods = SharePodLib.IPod.GetAllConnectedIPods(SharePodLib.IPodLoadAction.Full);
                for (int i = 0; i < iPods.Count; i++)
                {
                    SharePodLib.IPod iPod = iPods[i];
                    DeviceOTGPlaylist deviceOtg = new DeviceOTGPlaylist();
                    deviceOtg.ReadPlaylists(iPod);
                    deviceOTGPlaylists.Add(deviceOtg);
                }
                // Handlers are hooked only after the initial scan succeeds. They forward events
                // through internalNotificationObject, and drop them until SetNotificationObject
                // sets it.
                SharePodLib.Device.IPodConnected += new SharePodLib.Device.IPodConnectedHandler(Device_IPodConnected);
                SharePodLib.Device.IPodDisconnected += new SharePodLib.Device.IPodDisconnectedHandler(Device_IPodDisconnected);
            }
            catch (Exception e)
            {
                // A failure here is not thrown; the lists keep whatever was filled before it and
                // the message goes to LastError.
                lastError = e.Message;
            }
        }

        /// <summary>
        /// Forwards the new device's drive letter; the device is not added to iPods.
        /// </summary>
        public void Device_IPodConnected(SharePodLib.IPod iPod)
        {
            internalNotificationObject?.NotifyClient(IBradevexIPDataNotification.IPOD_CONNECTED, iPod.FileSystem.DriveLetter);
        }

        public void Device_IPodDisconnected(string driveLetter)
        {
            internalNotificationObject?.NotifyClient(IBradevexIPDataNotification.IPOD_DISCONNECTED, driveLetter);
        }

        /// <summary>
        /// Copies a library track into the tag object field by field, narrowing numeric fields with
        /// int casts.
        /// </summary>
        private void mapTrackToRENROTROTrack(SharePodLib.Parsers.iTunesDB.Track iTrack, BradevexIpodTagHandler track)
        {
            if (!_licensed)
                return;
            track.Album = iTrack.Album;
            track.AlbumArtist = iTrack.AlbumArtist;
            track.Artist = iTrack.Artist;
            track.Bitrate = (int)iTrack.Bitrate;
            track.Comment = iTrack.Comment;
            track.Composer = iTrack.Composer;
            track.CurrentCD = (int)iTrack.DiscNumber;
            track.CurrentTrack = (int)iTrack.TrackNumber;
            track.Filename = iTrack.FilePath;
            track.Genre = iTrack.Genre;
            track.SongLength = (int)iTrack.Length.MilliSeconds;
            track.Title = iTrack.Title;
            track.TotalCDs = (int)iTrack.TotalDiscCount;
            track.TotalTracks = (int)iTrack.AlbumTrackCount;
            track.Year = (int)iTrack.Year;
            track.ID = iTrack.Id;
            track.IsCompilation = iTrack.IsCompilation;
            // Stored as an OLE Automation date, a double counting days and day fractions.
            track.LastPlayed = iTrack.DateLastPlayed.DateTime.ToOADate();
            track.PlayedCount = iTrack.PlayCount;
            track.Rating = iTrack.Rating.StarRating;
            track.SampleRate = (int)iTrack.SampleRate;
            track.Size = (int)iTrack.FileSize.ByteCount;
            track.ArtistSortOrder = iTrack.SortArtist;
        }


        public int NumberOfConnectedDevices()
        {
            if (!_licensed)
                return 0;
            return iPods.Count;
        }

        /// <summary>
        /// The serial number serves as the device name.
        /// </summary>
        public string DeviceName(int deviceIndex)
        {
            if (!_licensed)
                return string.Empty;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            return iPod.DeviceInfo.SerialNumber;
        }

        /// <summary>
        /// Writes an XML document with an ipods root, one device element whose attributes describe
        /// the drive, database, family, serial and space, and a list of supported artwork formats
        /// with ID, width and height.
        /// </summary>
        public string ExportDeviceInformation(int deviceIndex)
        {
            if (!_licensed)
                return string.Empty;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            StringWriter output = new StringWriter();
            
            XmlTextWriter xw = new XmlTextWriter(output);

            xw.WriteStartDocument(true);
            xw.WriteStartElement("ipods", "");

            xw.WriteStartElement("device");

            // Each master playlist found writes its name as drive-name.
            for (int i = 0; i < iPod.Playlists.Count; i++)
            {
                if (iPod.Playlists[i].IsMaster)
                {
                    xw.WriteStartAttribute("drive-name");
                    xw.WriteString(iPod.Playlists[i].Name);
                    xw.WriteEndAttribute();
                }
            }

            xw.WriteStartAttribute("drive-letter");
            xw.WriteString(iPod.FileSystem.DriveLetter);
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("db-version");
            xw.WriteString(iPod.DatabaseVersion.ToString());
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("family");
            xw.WriteString(iPod.DeviceInfo.Family.ToString());
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("family-id");
            xw.WriteString(iPod.DeviceInfo.FamilyId.ToString());
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("serial");
            xw.WriteString(iPod.DeviceInfo.SerialNumber);
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("profile-name");
            xw.WriteString(iPod.FileSystem.Name);
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("available-free-space");
            // Bytes become MiB by two integer divisions, e.g. 3,221,225,472 bytes gives 3072.
            xw.WriteValue(iPod.FileSystem.AvailableFreeSpace / 1024 / 1024);
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("total-size");
            xw.WriteValue(iPod.FileSystem.TotalSize / 1024 / 1024);
            xw.WriteEndAttribute();

            xw.WriteStartAttribute("is-writable");
            xw.WriteValue(iPod.IsWritable);
            xw.WriteEndAttribute();

            // Every device attribute is written before this child starts, because XmlTextWriter
            // rejects an attribute once a child element has been opened.
            xw.WriteStartElement("supported-artwork-formats");

            for (int i = 0; i < iPod.DeviceInfo.SupportedArtworkFormats.Count; i++)
            {
                xw.WriteStartElement("supported-artwork-format");
                xw.WriteStartAttribute("format-id");
                xw.WriteString(iPod.DeviceInfo.SupportedArtworkFormats[i].FormatId.ToString());
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("width");
                xw.WriteString(iPod.DeviceInfo.SupportedArtworkFormats[i].Width.ToString());
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("height");
                xw.WriteString(iPod.DeviceInfo.SupportedArtworkFormats[i].Height.ToString());
                xw.WriteEndAttribute();
                xw.WriteEndElement();
            }

            xw.WriteEndElement();

            xw.Flush();
            xw.Close();

            return output.ToString();
        }

        /// <summary>
        /// Maps zero and negative values to null and keeps positive ones, e.g. 0 gives null and 7
        /// gives 7.
        /// </summary>
        private int? verifyValue(int value)
        {
            if (value <= 0)
                return null;
            return value;
        }

        /// <summary>
        /// Adds one file to a device and returns an ERR_ code. fileName is the path that is
        /// uploaded, and tagObject carries its tags. Pass -1 as
        /// addToPlaylistIndex to skip adding to a playlist. The database is not written here; call
        /// SaveDatabaseChanges afterwards.
        /// </summary>
        public int SendFileToDevice(int deviceIndex, string fileName, IBradevexIpodTagHandler tagObject, int addToPlaylistIndex)
        {
            if (!_licensed)
                return 0;
            // Tags are copied onto a NewTrack first; rating, compilation, media type and lyrics
            // are set on the track Add returns.
            SharePodLib.IPod iPod = iPods[deviceIndex];
            lastError = ""; 
            int error = ERR_OK;
            SharePodLib.NewTrack newTrack = new SharePodLib.NewTrack();
            newTrack.FilePath = fileName;
            newTrack.Album = tagObject.Album;
            newTrack.AlbumArtist = tagObject.AlbumArtist;
            newTrack.AlbumTrackCount = (uint)tagObject.TotalTracks;
            newTrack.Artist = tagObject.Artist;
            newTrack.Bitrate = (uint)tagObject.Bitrate;
            newTrack.Comments = tagObject.Comment;
            newTrack.Composer = tagObject.Composer;
            newTrack.DiscNumber = (uint)tagObject.CurrentCD;
            newTrack.Genre = tagObject.Genre;
            newTrack.IsVideo = false;
            newTrack.Length = (uint)tagObject.SongLength;
            newTrack.Title = tagObject.Title;
            // Negative values become 0 before the uint cast, since an unchecked cast of -1 would
            // give 4294967295.
            if (tagObject.TotalCDs <= 0)
                newTrack.TotalDiscCount = 0;
            else
                newTrack.TotalDiscCount = (uint)tagObject.TotalCDs;
            if (tagObject.CurrentTrack <= 0)
                newTrack.TrackNumber = 0;
            else
                newTrack.TrackNumber = (uint)tagObject.CurrentTrack;
            if (tagObject.Year <= 0)
                newTrack.Year = 0;
            else
                newTrack.Year = (uint)tagObject.Year;
            // The two library exceptions below map to their own codes; any other exception becomes
            // ERR_OTHER_ERROR with its message kept.
            try
            {
                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.Add(newTrack);
                if (track != null)
                {
                    SharePodLib.DataTypes.IPodRating rating = new SharePodLib.DataTypes.IPodRating(tagObject.Rating);
                    track.Rating = rating;
                    lastAddedTrackID = track.Id;

                    // Any value other than -1 must be a valid playlist index, or the indexer
                    // throws into ERR_OTHER_ERROR after the track is already in the database.
                    if (addToPlaylistIndex != -1)
                    {
                        iPod.Playlists[addToPlaylistIndex].AddTrack(track);
                    }

                    track.VolumeAdjustment = 0;
                    track.IsCompilation = tagObject.IsCompilation;

                    FileInfo fileInfo = new FileInfo(fileName);
                    // The extension compare ignores case, so "Book.M4B" is marked as an audiobook;
                    // other files keep the media type Add gave them.
                    bool isAudioBook = string.Equals(".m4b", fileInfo.Extension, StringComparison.CurrentCultureIgnoreCase);
                    if (isAudioBook)
                        track.MediaType = SharePodLib.Parsers.iTunesDB.MediaType.AudioBook;
                    
                    track.HasLyrics = tagObject.HasLyrics;
                }
                else
                {
                    lastAddedTrackID = -1;
                }
            }
            catch (SharePodLib.Exceptions.TrackAlreadyExistsException)
            {
                error = ERR_TRACK_EXISTS;
            }
            catch (SharePodLib.Exceptions.OutOfDiskSpaceException)
            {
                error = ERR_NO_SPACE;
            }
            catch (Exception e)
            {
                error = ERR_OTHER_ERROR;
                lastError = e.Message;
            }
            return error;
        }

        /// <summary>
        /// One line per track with path, artist, album, title and file size separated by single
        /// spaces.
        /// </summary>
        public string GetFileList(int deviceIndex)
        {
            if (!_licensed)
                return string.Empty;
            StringBuilder ret = new StringBuilder();
            SharePodLib.IPod iPod = iPods[deviceIndex];
            for (int i=0;i<iPod.Tracks.Count;i++)
            {
                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks[i];
                ret.AppendLine(String.Format("{0} {1} {2} {3} {4}", track.FilePath, track.Artist, track.Album, track.Title, track.FileSize));
            }
            return ret.ToString();
        }

        public string LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// Matches on exact, case-sensitive title, artist and album, plus track number. length is
        /// compared with the track's whole length in seconds.
        /// </summary>
        public bool TrackExists(int deviceIndex, string title, string artist, string album, int currentTrack, int length)
        {
            if (!_licensed)
                return false;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            // Linear scan that stops at the first track matching all five values.
            foreach (SharePodLib.Parsers.iTunesDB.Track track in iPod.Tracks)
            {
                if (track.Title == title && track.Artist == artist && track.Album == album && track.TrackNumber == currentTrack && track.Length.Seconds == length)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the library lock on the device; UnlockDevice releases it.
        /// </summary>
        public void LockDevice(int deviceIndex)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            iPod.AcquireLock();
        }

        public void UnlockDevice(int deviceIndex)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            iPod.ReleaseLock();
        }

        /// <summary>
        /// A save failure is kept in LastError.
        /// </summary>
        public void SaveDatabaseChanges(int deviceIndex)// on specific iPod
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            try
            {
                // Writes pending in-memory changes, such as those left by SendFileToDevice,
                // CopyFileToPlaylist or the artwork calls.
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
            }
        }

        public int NumberOfTracks(int deviceIndex)
        {
            if (!_licensed)
                return 0;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            return iPod.Tracks.Count;
        }

        /// <summary>
        /// trackIndex is a position in the device's track list, not a track ID; GetTrackByID looks
        /// up by ID.
        /// </summary>
        public IBradevexIpodTagHandler GetTrack(int deviceIndex, int trackIndex)
        {
            if (!_licensed)
                return null;

            SharePodLib.IPod iPod = iPods[deviceIndex];
            SharePodLib.Parsers.iTunesDB.Track iTrack = iPod.Tracks[trackIndex];
            BradevexIpodTagHandler track = new BradevexIpodTagHandler();
            mapTrackToRENROTROTrack(iTrack, track);
            return track;
        }

        public int FreeSpaceAvailable(int deviceIndex)
        {
            if (!_licensed)
                return 0;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            // Bytes to MiB by integer division, then narrowed to int.
            return (int)(iPod.FileSystem.AvailableFreeSpace / 1024 / 1024);
        }

        public bool IsWritable(int deviceIndex)
        {
            if (!_licensed)
                return false;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            return iPod.IsWritable;
        }

        /// <summary>
        /// Expects XML such as &lt;tracks&gt;&lt;track id="12"/&gt;&lt;/tracks&gt;; other element
        /// names are ignored, and int.Parse throws out of the method, before the lock, if an ID is
        /// not a number.
        /// </summary>
        public void DeleteTracks(int deviceIndex, string xmlListOfTracks)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<int> trackIDs = new List<int>();
            StringReader stringReader = new StringReader(xmlListOfTracks);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            // With no resolver, external resources such as DTDs are not fetched while parsing.
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name=="track")
                        {		
                            if (xmlReader.AttributeCount>0)// there should only be 1
                            {
                                trackIDs.Add(int.Parse(xmlReader.GetAttribute(0)));
                            }
                        }
                        break;
                }
            }
            // The lock covers both the removals and the save.
            iPod.AcquireLock();
            try
            {
                // Walks backwards so removing entry i never shifts entries still to be visited;
                // with 3 tracks, removing index 2 leaves indexes 0 and 1 in place.
                for(int i=iPod.Tracks.Count-1;i>=0;i--)
                {
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks[i];
                    if (trackIDs.Contains(track.Id))
                        iPod.Tracks.Remove(track);
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
            iPod.ReleaseLock();
        }

        public int LastAddedTrackID
        {
            get
            {
                return lastAddedTrackID;
            }
        }

        /// <summary>
        /// Sets artwork from artFile on the track with trackID and returns that track's artwork
        /// link; a SetArtwork failure is swallowed and the current link is still returned, and -1
        /// means no track has that ID.
        /// </summary>
        public int AddArtFromFile(int deviceIndex, string artFile, int trackID)
        {
            if (!_licensed)
                return 0;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            foreach (SharePodLib.Parsers.iTunesDB.Track track in iPod.Tracks)
            {
                if (track.Id == trackID)
                {
                    try
                    {
                        track.SetArtwork(artFile);
                    }
                    catch (Exception)
                    {
                    }
                    return (int)track.ArtworkIdLink;
                }
            }
            return -1;
        }

        /// <summary>
        /// Points the first track with trackID at an existing artwork ID, such as one returned by
        /// AddArtFromFile; nothing changes when no track matches.
        /// </summary>
        public void AddArtFromLink(int deviceIndex, int artID, int trackID)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            foreach (SharePodLib.Parsers.iTunesDB.Track track in iPod.Tracks)
            {
                if (track.Id == trackID)
                {
                    track.ArtworkIdLink = (uint)artID;
                    break;
                }
            }
        }

        public void EjectDevice(int deviceIndex)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            iPod.Eject();
        }

		/// <summary>
		/// Finds a top-level window by a fixed class name and hands its handle to
		/// ListenForDeviceChanges; unlike most members it does not check the licence.
		/// </summary>
		public void SetOwnerWindowHandle()
		{
			string windowClass = "THeliumMainForm";
			IntPtr hWnd = FindWindow(windowClass, null);
            SharePodLib.Device.ListenForDeviceChanges(hWnd);
        }

        public void SetNotificationObject(IBradevexIPodNotificationObject notificationObject)
        {
            internalNotificationObject = notificationObject;
        }


        /// <summary>
        /// Stops listening and undoes the two subscriptions made in the constructor.
        /// </summary>
        public void RemoveListeners()
        {
            SharePodLib.Device.StopListeningForDeviceChanges();
            SharePodLib.Device.IPodConnected -= Device_IPodConnected;
            SharePodLib.Device.IPodDisconnected -= Device_IPodDisconnected;
        }

        /// <summary>
        /// Copies the tracks listed in the XML out of the device into destinationDir using the
        /// library exporter.
        /// </summary>
        public void CopyTracksFromDevice(int deviceIndex, string xmlListOfTracks, string destinationDir)
        {
            // destination is where the directory will be created

            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<int> trackIDs = new List<int>();

            StringReader stringReader = new StringReader(xmlListOfTracks);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name == "track")
                        {
                            if (xmlReader.AttributeCount > 0)// there should only be 1
                            {
                                trackIDs.Add(int.Parse(xmlReader.GetAttribute(0)));
                            }
                        }
                        break;
                }
            }
            List<SharePodLib.Parsers.iTunesDB.Track> tracks = new List<SharePodLib.Parsers.iTunesDB.Track>();
            SharePodLib.Export.IPodFileExporter fileExporter = new SharePodLib.Export.IPodFileExporter(iPod);
            try
            {
                // Tracks are gathered from the last database entry to the first, with one
                // IPOD_COPYING_FILE notification naming artist and title per match.
                for (int i = iPod.Tracks.Count - 1; i >= 0; i--)
                {
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks[i];
                    if (trackIDs.Contains(track.Id))
                    {
                        if (internalNotificationObject != null)
                            internalNotificationObject.NotifyClient(IBradevexIPDataNotification.IPOD_COPYING_FILE, String.Format("{0} - {1}", track.Artist, track.Title));
                        tracks.Add(track);
                    }
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
            // The export runs even if gathering threw, using whatever tracks were collected.
            fileExporter.SetTracksToCopy(tracks);

            // Bracketed names are filled from each track's tags; the collision behaviour passed is
            // Ignore.
            string directoryTemplate = "[TrackNumber] - [Artist] - [Title] - [Album]";
            fileExporter.PerformCopy(destinationDir, directoryTemplate, null, SharePodLib.Export.IPodFileExporter.FilenameCollisionBehavior.Ignore);
        }

        public int PlaylistsCount(int deviceIndex)
        {
            if (!_licensed)
                return 0;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            return iPod.Playlists.Count;
        }

        /// <summary>
        /// Out parameters must be assigned on every path, hence the defaults in the unlicensed
        /// branch.
        /// </summary>
        public void GetPlaylistInfo(int deviceIndex, int playlistIndex, out int numberOfTracks, out string playlistName, out bool isMaster)
        {
            if (!_licensed)
            {
                numberOfTracks = 0;
                playlistName = string.Empty;
                isMaster = false;
                return ;
            }
            SharePodLib.IPod iPod = iPods[deviceIndex];
            numberOfTracks = iPod.Playlists[playlistIndex].TrackCount;
            playlistName = iPod.Playlists[playlistIndex].Name;
            isMaster = iPod.Playlists[playlistIndex].IsMaster;
        }

        /// <summary>
        /// trackIndex is a position inside the chosen playlist.
        /// </summary>
        public IBradevexIpodTagHandler GetTrackFromPlaylist(int deviceIndex, int playlistIndex, int trackIndex)
        {
            if (!_licensed)
                return null;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            SharePodLib.Parsers.iTunesDB.Track iTrack = iPod.Playlists[playlistIndex][trackIndex];
            BradevexIpodTagHandler track = new BradevexIpodTagHandler();
            mapTrackToRENROTROTrack(iTrack, track);
            return track;
        }

        /// <summary>
        /// Copies a single track found by ID; a lookup that throws is only printed, and the copy
        /// then runs only if a track was added to the list.
        /// </summary>
        public void CopyTrackFromDevice(int deviceIndex, int trackID, string destinationDir)
        {
            // destination is the complete path where we want the file stored (including subdirectories!!)
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<SharePodLib.Parsers.iTunesDB.Track> tracks = new List<SharePodLib.Parsers.iTunesDB.Track>();
            SharePodLib.Export.IPodFileExporter fileExporter = new SharePodLib.Export.IPodFileExporter(iPod);
            try
            {
                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackID);
                tracks.Add(track);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            if (tracks.Count>0)
            {
                fileExporter.SetTracksToCopy(tracks);
                string directoryTemplate = "[TrackNumber] - [Artist] - [Title] - [Album]";
                fileExporter.PerformCopy(destinationDir, directoryTemplate, null, SharePodLib.Export.IPodFileExporter.FilenameCollisionBehavior.Ignore);
            }
        }

        /// <summary>
        /// Each track element needs an ID as its first attribute and a target position as its
        /// second, e.g. &lt;track id="12" pos="0"/&gt;; with one attribute GetAttribute(1) throws.
        /// </summary>
        public void UpdatePlaylistOrder(int deviceIndex, int playlistIndex, string xmlListOfTracks)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<int> trackIDs = new List<int>();
            List<int> trackPositions = new List<int>();

            StringReader stringReader = new StringReader(xmlListOfTracks);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name == "track")
                        {
                            if (xmlReader.AttributeCount > 0)
                            {
                                trackIDs.Add(int.Parse(xmlReader.GetAttribute(0)));
                                trackPositions.Add(int.Parse(xmlReader.GetAttribute(1)));
                            }
                        }
                        break;
                }
            }
            try
            {
                // Moves are applied from the last entry to the first; with entries 12→0 then 7→3,
                // track 7 moves first, then track 12.
                for (int i = trackIDs.Count-1; i >=0;i--)
                {
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackIDs[i]);
                    iPod.Playlists[playlistIndex].MoveTrackToPosition(track, trackPositions[i]);
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
        }

        public void CreateNewPlaylist(int deviceIndex, string newName)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            // The playlist is added and the database saved straight away.
            iPod.Playlists.Add(newName);
            iPod.SaveChanges();
            // The new playlist is the last one, so its index is the count less one.
            lastAddedPlaylistID = iPod.Playlists.Count - 1;
        }

        public void DeletePlaylist(int deviceIndex, int playlistIndex)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            SharePodLib.Parsers.iTunesDB.Playlist playlist = iPod.Playlists[playlistIndex];            
            // Removes the playlist object at playlistIndex and saves immediately.
            iPod.Playlists.Remove(playlist, false);
            iPod.SaveChanges();
        }

        public void ChangePlaylistName(int deviceIndex, int playlistIndex, string newName)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            SharePodLib.Parsers.iTunesDB.Playlist playlist = iPod.Playlists[playlistIndex];
            // Renames in memory and saves immediately.
            playlist.Name = newName;
            iPod.SaveChanges();
        }

        /// <summary>
        /// Removes each listed track ID from one playlist under the device lock, then saves once.
        /// </summary>
        public void DeleteTracksFromPlaylist(int deviceIndex, int playlistIndex, string xmlListOfTracks)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<int> trackIDs = new List<int>();
            StringReader stringReader = new StringReader(xmlListOfTracks);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name == "track")
                        {
                            if (xmlReader.AttributeCount > 0)// there should only be 1
                            {
                                trackIDs.Add(int.Parse(xmlReader.GetAttribute(0)));
                            }
                        }
                        break;
                }
            }
            iPod.AcquireLock();
            try
            {                
                for (int i = 0; i < trackIDs.Count; i++)
                {
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackIDs[i]);
                    iPod.Playlists[playlistIndex].RemoveTrack(track);
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
            iPod.ReleaseLock();
        }

        /// <summary>
        /// Adds each listed track ID to the playlist in list order and saves once, without taking
        /// the device lock.
        /// </summary>
        public void CopyFilesToPlaylist(int deviceIndex, int playlistIndex, string xmlListOfTracks)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            List<int> trackIDs = new List<int>();
            StringReader stringReader = new StringReader(xmlListOfTracks);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name == "track")
                        {
                            if (xmlReader.AttributeCount > 0)// there should only be 1
                            {
                                trackIDs.Add(int.Parse(xmlReader.GetAttribute(0)));
                            }
                        }
                        break;
                }
            }
            try
            {
                for (int i = 0; i < trackIDs.Count; i++)
                {
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackIDs[i]);
                    iPod.Playlists[playlistIndex].AddTrack(track);
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
        }

        public IBradevexIpodTagHandler GetTrackByID(int deviceIndex, int trackID)
        {
            if (!_licensed)
                return null;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            // The track found by ID is copied into a new tag object.
            SharePodLib.Parsers.iTunesDB.Track iTrack = iPod.Tracks.FindById(trackID);
            BradevexIpodTagHandler track = new BradevexIpodTagHandler();
            mapTrackToRENROTROTrack(iTrack, track);
            return track;
        }

        /// <summary>
        /// Builds a normal playlist from an on-the-go playlist read at construction.
        /// </summary>
        public void CreatePlaylistFromOTG(int deviceIndex, int playlistIndex, string playlistName)
        {
            if (!_licensed)
                return;
            // check that playlistName does not exist, otherwise change it
            SharePodLib.IPod iPod = iPods[deviceIndex];
            SharePodLib.Parsers.iTunesDB.Playlist p = iPod.Playlists.GetPlaylistByName(playlistName);
            // Prefixes until the name is free: if "Mix" and "Copy of Mix" both exist, the result
            // is "Copy of Copy of Mix".
            while (p != null)
            {
                playlistName = "Copy of " + playlistName;
                p = iPod.Playlists.GetPlaylistByName(playlistName);
            }

            // Created before the try, so a failure while adding tracks leaves the new playlist in
            // memory without the save.
            SharePodLib.Parsers.iTunesDB.Playlist newPlaylist = iPod.Playlists.Add(playlistName);
            try
            {
                OTGPlaylist otgPlaylist = deviceOTGPlaylists[deviceIndex].GetPlaylist(playlistIndex);
                for (int i = 0; i < otgPlaylist.NumberOfTracks; i++)
                {
                    int trackID = otgPlaylist.GetTrackID(i);
                    SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks[trackID];
                    newPlaylist.AddTrack(track);
                }
                iPod.SaveChanges();
            }
            catch (Exception e)
            {
                lastError = e.Message;
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns the lowest free number: with On-The-Go-1 and On-The-Go-3 present, it returns
        /// On-The-Go-2.
        /// </summary>
        public string SuggestedOTGName(int deviceIndex)
        {
            if (!_licensed)
                return string.Empty;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            
            int counter = 1;
            string curName = "On-The-Go-1";

            SharePodLib.Parsers.iTunesDB.Playlist p = iPod.Playlists.GetPlaylistByName(curName);
            while (p != null)
            {
                counter++;
                curName = string.Format("On-The-Go-{0}", counter);
                p = iPod.Playlists.GetPlaylistByName(curName);
            }
            return curName;
        }

        public void DeleteOTGPlaylist(int deviceIndex, int playlistIndex)
        {
            if (!_licensed)
                return;
            // Acts only on the on-the-go data held for this device; the track database is not
            // saved here.
            deviceOTGPlaylists[deviceIndex].DeletePlaylist(playlistIndex);
        }

        /// <summary>
        /// Every call re-evaluates the flag, so a key that fails verification turns a licensed
        /// instance off again.
        /// </summary>
        public void InitControl(string name, string key)
        {
            _licensed = SharePodLib.SerialNumberHashGenerator.VerifyHash(name, key);
        }


        public int NumberOfTracksInOTGPlaylist(int deviceIndex, int playlistIndex)
        {
            if (!_licensed)
                return 0;
            OTGPlaylist otg = deviceOTGPlaylists[deviceIndex].GetPlaylist(playlistIndex);
            // A playlist whose Exists is false reports 0 tracks instead of reading its data.
            if (!otg.Exists)
                return 0;
            return otg.NumberOfTracks;
        }

        public int OTGTrackID(int deviceIndex, int playlistIndex, int trackNumber)
        {
            if (!_licensed)
                return 0;
            OTGPlaylist otg = deviceOTGPlaylists[deviceIndex].GetPlaylist(playlistIndex);
            // Returns 0 for a playlist whose Exists is false.
            if (!otg.Exists)
                return 0;
            return otg.GetTrackID(trackNumber);
        }

        /// <summary>
        /// Not gated by the licence flag.
        /// </summary>
        public int NumberOfOTGPlaylists(int deviceIndex)
        {
            return deviceOTGPlaylists[deviceIndex].NumberOfPlaylists();
        }

        public int LastAddedPlaylistID
        {
            get { return lastAddedPlaylistID; }
        }

        /// <summary>
        /// Adds one track to a playlist without saving; a failure only reaches the console, not
        /// LastError.
        /// </summary>
        public void CopyFileToPlaylist(int deviceIndex, int playlistIndex, int trackID)
        {
            if (!_licensed)
                return;
            SharePodLib.IPod iPod = iPods[deviceIndex];
            try
            {
                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackID);
                iPod.Playlists[playlistIndex].AddTrack(track);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void DeleteTrackFromPlaylist(int deviceIndex, int playlistIndex, int trackID, string playlistsListXML)
        {
            if (!_licensed)
                return;
            //example "<playlists><playlist name=\"Rock\" index=\"0\"/><playlist name=\"Pop\" index=\"1\"/></playlists>"
            List<string> playlistNames = new List<string>();
            StringReader stringReader = new StringReader(playlistsListXML);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            xmlReader.XmlResolver = null;
            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        if (xmlReader.Name == "playlist")
                        {
                            if (xmlReader.AttributeCount > 0)
                            {
                                // The first attribute is taken as the name, so in the example name
                                // must come before index; index is not read.
                                playlistNames.Add(xmlReader.GetAttribute(0));
                            }
                        }
                        break;
                }
            }
            SharePodLib.IPod iPod = iPods[deviceIndex];
            try
            {
                // Removes the track from each named playlist that exists; unknown names are
                // skipped and nothing is saved here.
                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackID);

                for (int i = 0; i < playlistNames.Count; i++)
                {
                    SharePodLib.Parsers.iTunesDB.Playlist playlist = iPod.Playlists.GetPlaylistByName(playlistNames[i]);

                    if (playlist != null)
                        playlist.RemoveTrack(track);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Not gated by the licence flag; returns false only when the drive letter is exactly "/".
        /// </summary>
        public bool SupportsOTG(int deviceIndex)
        {
            SharePodLib.IPod iPod = iPods[deviceIndex];
            if (iPod.FileSystem.DriveLetter != @"/")
                return true;
            return false;
        }

        /// <summary>
        /// Reads XML such as &lt;picture id="12"&gt;C:\art.jpg&lt;/picture&gt; and sets each path
        /// as artwork on the track with that ID; changes are not saved here.
        /// </summary>
        public void AddArtFromXMLFile(int deviceIndex, string fileName)
        {
            SharePodLib.IPod iPod = iPods[deviceIndex];
            try
            {
                // Indexing the first track throws into the catch below if the device has no tracks.
                SharePodLib.Parsers.iTunesDB.Track iTrack = iPod.Tracks[0];
                int trackID=-1;
                using XmlTextReader reader = new XmlTextReader(fileName);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            if (reader.Name == "picture")
                            {
                                // trackID stays in force for every later text node until the next
                                // picture element; a failed parse sets it to 0.
                                Int32.TryParse(reader.GetAttribute(0), out trackID);
                            }
                            break;
                        case XmlNodeType.Text:
                            if (trackID != -1)
                            {
                                SharePodLib.Parsers.iTunesDB.Track track = iPod.Tracks.FindById(trackID);
                                if (track!=null)
                                    track.SetArtwork(reader.Value);
                            }
                            break;
                    }
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }


    }
}
