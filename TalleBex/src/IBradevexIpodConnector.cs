/*
 * Declares the connector's contract as a dual COM interface under a fixed GUID, callable both
 * through the vtable and by name. Apart from the licence, listener, LastError and last-added
 * members, every call takes a zero-based device index first. Tracks are named by their device ids,
 * and lists of them travel as XML such as <tracks><track id="1"/></tracks>. The host calls
 * InitControl first, because a connector whose key fails reports no devices.
 */
using System;
using System.Runtime.InteropServices;

namespace TalleBex
{
    /// <summary>
    /// The connector's COM interface: every member the host calls on Bradevex.IPodConnector.
    /// </summary>
    [Guid("03C3DA9C-2544-46F0-967C-3CC0E0F8DFC6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBradevexIpodConnector
    {
        int NumberOfConnectedDevices();
        string DeviceName(int deviceIndex);
        string ExportDeviceInformation(int deviceIndex);
        /// <summary>
        /// Returns 0 on success and sets LastAddedTrackID. The tests get 1 for a track whose title,
        /// artist, album and track number are already there, 2 when the device lacks room, and 3
        /// for a missing file, with LastError naming the file. Playlist index 1 also appends the
        /// new track to that playlist.
        /// </summary>
        int SendFileToDevice(int deviceIndex, string fileName, IBradevexIpodTagHandler tagObject, int addToPlaylistIndex);
        string GetFileList(int deviceIndex);
        string LastError { get; }
        /// <summary>
        /// length is in whole seconds: a track whose SongLength is 185500 matches 185 but not 186.
        /// </summary>
        bool TrackExists(int deviceIndex, string title, string artist, string album, int currentTrack, int length);
        void LockDevice(int deviceIndex);
        void UnlockDevice(int deviceIndex);
        void SaveDatabaseChanges(int deviceIndex);
        int NumberOfTracks(int deviceIndex);
        IBradevexIpodTagHandler GetTrack(int deviceIndex, int trackIndex);
        int FreeSpaceAvailable(int deviceIndex);
        bool IsWritable(int deviceIndex);
        void DeleteTracks(int deviceIndex, string xmlListOfTracks);
        int LastAddedTrackID { get; }
        int AddArtFromFile(int deviceIndex, string artFile, int trackID);
        void AddArtFromLink(int deviceIndex, int artID, int trackID);
        void EjectDevice(int deviceIndex);
        /// <summary>
        /// Starts the device notices; RemoveListeners stops them again.
        /// </summary>
        void SetOwnerWindowHandle();
        void SetNotificationObject(IBradevexIPodNotificationObject notificationObject);
        void RemoveListeners();
        void CopyTracksFromDevice(int deviceIndex, string xmlListOfTracks, string destinationDir);
        int PlaylistsCount(int deviceIndex);
        void GetPlaylistInfo(int deviceIndex, int playlistIndex, out int numberOfTracks, out string playlistName, out bool isMaster);
        IBradevexIpodTagHandler GetTrackFromPlaylist(int deviceIndex, int playlistIndex, int trackIndex);
        void CopyTrackFromDevice(int deviceIndex, int trackID, string destinationDir);
        void UpdatePlaylistOrder(int deviceIndex, int playlistIndex, string xmlListOfTracks);
        void CreateNewPlaylist(int deviceIndex, string newName);
        void DeletePlaylist(int deviceIndex, int playlistIndex);
        void ChangePlaylistName(int deviceIndex, int playlistIndex, string newName);
        void DeleteTracksFromPlaylist(int deviceIndex, int playlistIndex, string xmlListOfTracks);
        void CopyFilesToPlaylist(int deviceIndex, int playlistIndex, string xmlListOfTracks);
        IBradevexIpodTagHandler GetTrackByID(int deviceIndex, int trackID);
        /// <summary>
        /// When the name is already taken, the new playlist is called "Copy of " plus that name, as
        /// the tests show for a second On-The-Go-1.
        /// </summary>
        void CreatePlaylistFromOTG(int deviceIndex, int playlistIndex, string playlistName);
        string SuggestedOTGName(int deviceIndex);
        void DeleteOTGPlaylist(int deviceIndex, int playlistIndex);
        void InitControl(string name, string key);
        int NumberOfTracksInOTGPlaylist(int deviceIndex, int playlistIndex);
        /// <summary>
        /// Returns the entry as stored, a position in the device's track list; for a deleted OTG
        /// playlist it gives 0.
        /// </summary>
        int OTGTrackID(int deviceIndex, int playlistIndex, int trackNumber);
        int NumberOfOTGPlaylists(int deviceIndex);
        int LastAddedPlaylistID { get; }
        void CopyFileToPlaylist(int deviceIndex, int playlistIndex, int trackID);
        void DeleteTrackFromPlaylist(int deviceIndex, int playlistIndex, int trackID, string playlistsListXML);
        bool SupportsOTG(int deviceIndex);
        void AddArtFromXMLFile(int deviceIndex, string fileName);
    }
}
