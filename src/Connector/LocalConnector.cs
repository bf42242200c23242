/*
 * Answers lookups from audio files under MusicFolder. Initialize scans the folder tree once, reads
 * each file's tags with TagLib and caches the track, its number, genre and a cover image. Every
 * later lookup filters that cache in memory. Text searches are case-insensitive substring matches
 * on the query, while lookups by artist or album compare names exactly. The cache is never
 * cleared, so calling Initialize again adds every file a second time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolraVio.Interface;

namespace SolraVio.Connector
{
    public class LocalConnector : IConnector
    {
        /// <summary>
        /// Read once at type load. It must be set before Initialize runs, because Initialize scans
        /// it.
        /// </summary>
        public static string MusicFolder = Environment.GetEnvironmentVariable("MUSIC_FOLDER") ?? Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        /// <summary>
        /// Holds one entry per file TagLib can read, in path order. The cover is an image path from
        /// the same folder, or null.
        /// </summary>
        readonly List<(Track Track, uint Number, string Genre, string Cover)> Files = new();
        SearchInfo Info;

        public CancellationToken Token { get; set; }

        public void Initialize(SearchInfo searchInfo)
        {
            Info = searchInfo;
            // Sorting by path makes the cache order stable. Grouping, First and Take in later
            // lookups depend on that order.
            foreach (var path in Directory.EnumerateFiles(MusicFolder, "*", SearchOption.AllDirectories).OrderBy(p => p))
            {
                try
                {
                    using (var file = TagLib.File.Create(path))
                    {
                        var tag = file.Tag;
                        // Takes the first .jpg or .png the enumeration yields in the file's
                        // folder, so all files in one folder share that cover.
                        var cover = Directory.EnumerateFiles(Path.GetDirectoryName(path)).FirstOrDefault(p => Path.GetExtension(p).ToLower() is ".jpg" or ".png");
                        Files.Add((new Track { Title = tag.Title, Artist = tag.FirstPerformer, Album = tag.Album }, tag.Track, tag.FirstGenre, cover));
                    }
                }
                catch (Exception)
                {
                    // Not a file that TagLib reads.
                }
            }
        }

        bool Matches(string name)
        {
            // A null tag never matches; for example, query "rain" matches "Red Rain". It reads
            // Info, so Initialize must have run.
            return name != null && name.Contains(Info.Query, StringComparison.OrdinalIgnoreCase);
        }

        List<Track> Tracks(Func<Track, bool> wanted)
        {
            return Files.Select(f => f.Track).Where(wanted).ToList();
        }

        List<Album> Albums(Func<Track, bool> wanted)
        {
            // Groups by title and artist together, so albums with the same name by different
            // artists stay apart. The cover comes from the group's first file in path order.
            return Files.Where(f => wanted(f.Track)).GroupBy(f => (f.Track.Album, f.Track.Artist)).Select(g => new Album { Title = g.Key.Album, Artist = g.Key.Artist, Cover = g.First().Cover }).ToList();
        }

        public void FindTracks(Action<Track> trackFound, Action<int> totalFound)
        {
            var tracks = Tracks(t => Matches(t.Title));
            totalFound(tracks.Count);
            foreach (var track in tracks)
            {
                Token.ThrowIfCancellationRequested();
                trackFound(track);
            }
        }

        public void FindAlbums(ConnectorResult result)
        {
            result.Fill(Albums(t => Matches(t.Album)));
        }

        public void FindArtists(ConnectorResult result)
        {
            result.Fill(Tracks(t => Matches(t.Artist)).Select(t => t.Artist).Distinct().Select(name => new Artist { Name = name }).ToList());
        }

        public void FindTracksInAlbum(Album album, ConnectorResult result)
        {
            // Orders by tag track number. A file without one reads 0 and sorts first.
            var files = Files.Where(f => f.Track.Artist == album.Artist && f.Track.Album == album.Title).OrderBy(f => f.Number).ToList();
            // With no match, FirstOrDefault gives a default tuple, so Cover becomes null instead
            // of throwing.
            album.Cover = files.FirstOrDefault().Cover;
            result.Fill(files.Select(f => f.Track).ToList());
        }

        public void FindArtistAlbums(Artist artist, ConnectorResult result)
        {
            var albums = Albums(t => t.Artist == artist.Name);
            // An artist with no albums gets null Entries and a total of 0.
            result.Fill(albums.Count == 0 ? null : albums, albums.Count);
        }

        public void FindArtistTracks(Artist artist, ConnectorResult result)
        {
            result.Fill(Tracks(t => t.Artist == artist.Name));
        }

        public void FindSimilarTracks(Track track, int maxCount, Action<Track> trackFound)
        {
            // Similar means same artist and a different title, taken in path order up to maxCount.
            foreach (var similar in Tracks(t => t.Artist == track.Artist && t.Title != track.Title).Take(maxCount))
            {
                Token.ThrowIfCancellationRequested();
                trackFound(similar);
            }
        }

        public void GetArtistAdditionInfo(Artist artist)
        {
            // If no file of that artist carries a genre, the default tuple makes Genre null.
            artist.Genre = Files.FirstOrDefault(f => f.Track.Artist == artist.Name && f.Genre != null).Genre;
        }

        public void GetAlbumAdditionInfo(Album album)
        {
            // Runs the album lookup only for its effect on album.Cover and discards the track
            // list.
            FindTracksInAlbum(album, new ConnectorResult());
        }
    }
}
