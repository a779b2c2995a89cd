/*
 * Defines the track record that passes between the host and the connector over COM. It has two
 * parts: a dual interface with a fixed GUID, and a class that implements it as plain
 * auto-properties with no checks or conversions. The host fills one to describe a file for
 * SendFileToDevice. GetTrack, GetTrackFromPlaylist and GetTrackByID hand one back for a track on
 * the device. COM clients bind to these GUIDs and to the order of the interface's members, so
 * changing either breaks hosts built against the present layout.
 */
using System;
using System.Runtime.InteropServices;

namespace TalleBex
{
    /// <summary>
    /// The track fields that pass between the host and the connector. LastPlayed is an OLE
    /// Automation date.
    /// </summary>
    [Guid("01DED0F1-EEF6-4D05-9C2C-340111F11961")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IBradevexIpodTagHandler
    {
        /// <summary>
        /// For a track read from the device, the tests find here the full path of its file inside
        /// the device folder.
        /// </summary>
        string Filename { get; set; }
        string Title { get; set; }
        string Artist { get; set; }
        string Album { get; set; }
        string AlbumArtist { get; set; }
        string Composer { get; set; }
        string Comment { get; set; }
        string Genre { get; set; }
        int CurrentTrack { get; set; }
        int TotalTracks { get; set; }
        int CurrentCD { get; set; }
        int TotalCDs { get; set; }
        int Year { get; set; }
        int Bitrate { get; set; }
        int SampleRate { get; set; }
        /// <summary>
        /// The tests read 185500 here for a track that TrackExists matches with length 185 but not
        /// with 186.
        /// </summary>
        int SongLength { get; set; }
        int Size { get; set; }
        /// <summary>
        /// The track's id on the device: the value that GetTrackByID and the XML track lists take.
        /// </summary>
        int ID { get; set; }
        int Rating { get; set; }
        int PlayedCount { get; set; }
        double LastPlayed { get; set; }
        bool IsCompilation { get; set; }
        bool HasLyrics { get; set; }
        string ArtistSortOrder { get; set; }
    }

    /// <summary>
    /// ClassInterfaceType.None gives COM clients no class interface of its own, so they reach these
    /// properties only through IBradevexIpodTagHandler.
    /// </summary>
    [Guid("F7A47CD1-FCA1-413E-B3D3-F7D17883C27B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BradevexIpodTagHandler : IBradevexIpodTagHandler
    {
        public string Filename { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get; set; }
        public string Composer { get; set; }
        public string Comment { get; set; }
        public string Genre { get; set; }
        public int CurrentTrack { get; set; }
        public int TotalTracks { get; set; }
        public int CurrentCD { get; set; }
        public int TotalCDs { get; set; }
        public int Year { get; set; }
        public int Bitrate { get; set; }
        public int SampleRate { get; set; }
        public int SongLength { get; set; }
        public int Size { get; set; }
        public int ID { get; set; }
        public int Rating { get; set; }
        public int PlayedCount { get; set; }
        public double LastPlayed { get; set; }
        public bool IsCompilation { get; set; }
        public bool HasLyrics { get; set; }
        public string ArtistSortOrder { get; set; }
    }
}
