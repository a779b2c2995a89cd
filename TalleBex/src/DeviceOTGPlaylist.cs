using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace TalleBex
{
    /// <summary>
    /// One on-the-go playlist file: "mhpo", then little-endian 32-bit header length, entry length
    /// and entry count; from the header's end, one entry a track holding the track's position in
    /// the device's track list.
    /// </summary>
    public class OTGPlaylist
    {
        private string fileName;
        private List<int> trackIDs = new List<int>();
        private bool exists = true;

        public OTGPlaylist(string fileName)
        {
            this.fileName = fileName;
            byte[] data = File.ReadAllBytes(fileName);
            int headerLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
            int entryLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
            int entryCount = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(12));
            for (int i = 0; i < entryCount; i++)
                trackIDs.Add(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(headerLength + i * entryLength)));
        }

        public int NumberOfTracks
        {
            get { return trackIDs.Count; }
        }

        public bool Exists
        {
            get { return exists; }
        }

        public int GetTrackID(int index)
        {
            return trackIDs[index];
        }

        internal void Delete()
        {
            File.Delete(fileName);
            exists = false;
        }
    }

    /// <summary>
    /// The on-the-go playlists of one device: iPod_Control/iTunes/OTGPlaylistInfo, then
    /// OTGPlaylistInfo_1, OTGPlaylistInfo_2, … while they exist. A deleted playlist keeps its
    /// place, so that no index shifts.
    /// </summary>
    public class DeviceOTGPlaylist
    {
        private List<OTGPlaylist> playlists = new List<OTGPlaylist>();

        public void ReadPlaylists(SharePodLib.IPod iPod)
        {
            string folder = Path.Combine(iPod.FileSystem.DriveLetter, "iPod_Control", "iTunes");
            string fileName = Path.Combine(folder, "OTGPlaylistInfo");
            for (int i = 1; File.Exists(fileName); i++)
            {
                playlists.Add(new OTGPlaylist(fileName));
                fileName = Path.Combine(folder, "OTGPlaylistInfo_" + i);
            }
        }

        public OTGPlaylist GetPlaylist(int index)
        {
            return playlists[index];
        }

        public int NumberOfPlaylists()
        {
            return playlists.Count;
        }

        public void DeletePlaylist(int index)
        {
            playlists[index].Delete();
        }
    }
}
