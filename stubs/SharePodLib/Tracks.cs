// Stand-in for SharePodLib's iTunesDB types: the device's tracks and playlists, kept in its
// database file. Track ids are what playlists hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SharePodLib.DataTypes;
using SharePodLib.Exceptions;

namespace SharePodLib.Parsers.iTunesDB
{
    public enum MediaType { Audio, AudioBook }

    public class Track
    {
        internal IPod iPod;
        public int Id;
        // The file's path inside the device folder.
        public string Location;
        public string Title, Artist, Album, AlbumArtist, Composer, Comment, Genre, SortArtist;
        public uint TrackNumber, AlbumTrackCount, DiscNumber, TotalDiscCount, Year, Bitrate, SampleRate, LengthMs, ArtworkIdLink;
        public long ByteCount;
        public int PlayCount, Stars, VolumeAdjustment;
        public DateTime LastPlayed;
        public bool IsCompilation, HasLyrics;
        public MediaType MediaType;

        public string FilePath => Path.Combine(iPod.FileSystem.DriveLetter, Location);
        public TrackLength Length => new TrackLength(LengthMs);
        public FileSize FileSize => new FileSize(ByteCount);
        public IPodDateTime DateLastPlayed => new IPodDateTime(LastPlayed);

        [XmlIgnore]
        public IPodRating Rating
        {
            get { return new IPodRating(Stars); }
            set { Stars = value.StarRating; }
        }

        // Copies the image into the device's artwork folder under a new artwork id.
        public void SetArtwork(string imageFile)
        {
            string folder = Path.Combine(iPod.FileSystem.DriveLetter, "iPod_Control", "Artwork");
            Directory.CreateDirectory(folder);
            uint artworkId = (uint)Directory.GetFiles(folder).Length + 1;
            File.Copy(imageFile, Path.Combine(folder, artworkId + Path.GetExtension(imageFile)));
            ArtworkIdLink = artworkId;
        }
    }

    public class TrackList : List<Track>
    {
        internal IPod iPod;

        public Track Add(NewTrack newTrack)
        {
            long size = new FileInfo(newTrack.FilePath).Length;
            if (Exists(t => t.Title == newTrack.Title && t.Artist == newTrack.Artist && t.Album == newTrack.Album && t.TrackNumber == newTrack.TrackNumber))
                throw new TrackAlreadyExistsException(string.Format("{0} - {1} is already on the iPod", newTrack.Artist, newTrack.Title));
            if (size > iPod.FileSystem.AvailableFreeSpace)
                throw new OutOfDiskSpaceException(string.Format("Not enough free space on the iPod for {0}", newTrack.FilePath));
            Track track = new Track
            {
                iPod = iPod, Id = Count == 0 ? 1 : this.Max(t => t.Id) + 1, Title = newTrack.Title, Artist = newTrack.Artist,
                Album = newTrack.Album, AlbumArtist = newTrack.AlbumArtist, Composer = newTrack.Composer, Comment = newTrack.Comments,
                Genre = newTrack.Genre, TrackNumber = newTrack.TrackNumber, AlbumTrackCount = newTrack.AlbumTrackCount,
                DiscNumber = newTrack.DiscNumber, TotalDiscCount = newTrack.TotalDiscCount, Year = newTrack.Year,
                Bitrate = newTrack.Bitrate, LengthMs = newTrack.Length, ByteCount = size
            };
            track.Location = Path.Combine("iPod_Control", "Music", "T" + track.Id + Path.GetExtension(newTrack.FilePath));
            Directory.CreateDirectory(Path.GetDirectoryName(track.FilePath));
            File.Copy(newTrack.FilePath, track.FilePath);
            Add(track);
            iPod.Playlists.Find(p => p.IsMaster).AddTrack(track);
            return track;
        }

        // Deletes the track's file and takes it out of every playlist.
        public new void Remove(Track track)
        {
            File.Delete(track.FilePath);
            foreach (Playlist playlist in iPod.Playlists)
                playlist.TrackIds.RemoveAll(id => id == track.Id);
            base.Remove(track);
        }

        public Track FindById(int id)
        {
            return Find(t => t.Id == id);
        }
    }

    public class Playlist
    {
        internal IPod iPod;
        public string Name;
        public bool IsMaster;
        public List<int> TrackIds = new List<int>();

        public int TrackCount => TrackIds.Count;
        public Track this[int index] => iPod.Tracks.FindById(TrackIds[index]);

        public void AddTrack(Track track)
        {
            TrackIds.Add(track.Id);
        }

        public void RemoveTrack(Track track)
        {
            TrackIds.Remove(track.Id);
        }

        public void MoveTrackToPosition(Track track, int position)
        {
            TrackIds.Remove(track.Id);
            TrackIds.Insert(position, track.Id);
        }
    }

    // In order; the first is the master playlist, which holds every track.
    public class PlaylistList : List<Playlist>
    {
        internal IPod iPod;

        public Playlist Add(string name)
        {
            Playlist playlist = new Playlist { iPod = iPod, Name = name };
            Add(playlist);
            return playlist;
        }

        public Playlist GetPlaylistByName(string name)
        {
            return Find(p => p.Name == name);
        }

        public void Remove(Playlist playlist, bool deleteTracks)
        {
            if (deleteTracks)
                foreach (int id in playlist.TrackIds.ToList())
                    iPod.Tracks.Remove(iPod.Tracks.FindById(id));
            Remove(playlist);
        }
    }
}

namespace SharePodLib.DataTypes
{
    public record IPodRating(int StarRating);

    // The whole length, in ms and in s.
    public record TrackLength(uint MilliSeconds)
    {
        public uint Seconds => MilliSeconds / 1000;
    }

    public record FileSize(long ByteCount)
    {
        public override string ToString()
        {
            return ByteCount + " bytes";
        }
    }

    public record IPodDateTime(DateTime DateTime);
}

namespace SharePodLib.Exceptions
{
    public class TrackAlreadyExistsException : Exception
    {
        public TrackAlreadyExistsException(string message) : base(message) { }
    }

    public class OutOfDiskSpaceException : Exception
    {
        public OutOfDiskSpaceException(string message) : base(message) { }
    }
}
