// Stand-in for SharePodLib's file exporter: copies tracks' files off the device.
using System;
using System.Collections.Generic;
using System.IO;
using SharePodLib.Parsers.iTunesDB;

namespace SharePodLib.Export
{
    public class IPodFileExporter
    {
        public enum FilenameCollisionBehavior { Ignore }

        private List<Track> tracks = new List<Track>();

        public IPodFileExporter(IPod iPod)
        {
        }

        public void SetTracksToCopy(List<Track> tracks)
        {
            this.tracks = tracks;
        }

        // Names each copy by the template and keeps the file's extension. A name already there is
        // skipped, and so is a track that cannot be copied.
        public void PerformCopy(string destination, string template, object importer, FilenameCollisionBehavior collisionBehavior)
        {
            foreach (Track track in tracks)
            {
                try
                {
                    string name = template.Replace("[TrackNumber]", track.TrackNumber.ToString()).Replace("[Artist]", track.Artist)
                        .Replace("[Title]", track.Title).Replace("[Album]", track.Album);
                    string target = Path.Combine(destination, name + Path.GetExtension(track.FilePath));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!File.Exists(target))
                        File.Copy(track.FilePath, target);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
