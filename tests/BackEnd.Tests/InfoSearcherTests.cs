/*
 * Runs every InfoSearcher job against each Source and checks the events it raises. The static
 * constructor starts MusicServer on a free loopback port and points both web connectors at it. It
 * also writes a tagged, empty WAV file and a cover file for each catalog song into a temporary
 * music folder, so every source answers from the same catalog. Run records each event as a text
 * line until an expected last line arrives. Jobs pairs each query and action with the lines
 * expected from every source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MusicServices;
using SolraVio;
using SolraVio.Connector;
using SolraVio.Interface;
using Xunit;
using Source = SolraVio.InfoSearcher.Source;

namespace BackEnd.Tests
{
    public class InfoSearcherTests
    {
        static InfoSearcherTests()
        {
            // Searches block pool threads.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            // Port 0 makes the system choose a free port. The listener is stopped right away so
            // the HttpListener can bind the same port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var prefix = "http://" + free.LocalEndpoint + "/";
            free.Stop();
            new MusicServer().Start(prefix);
            // Last.fm calls go to the 2.0/ path and iTunes calls to the root. MusicServer tells
            // them apart by the /search suffix.
            LastFmConnector.ApiUrl = prefix + "2.0/";
            ITunesConnector.ApiUrl = prefix;
            // Set before any LocalConnector is initialized, because Initialize scans this folder.
            LocalConnector.MusicFolder = Directory.CreateTempSubdirectory().FullName;
            foreach (var song in MusicServer.Songs)
            {
                // One folder per album title lets LocalConnector's same-folder lookup pick up that
                // album's cover.
                var folder = Directory.CreateDirectory(Path.Combine(LocalConnector.MusicFolder, (string)song["title"])).FullName;
                // An empty file is enough, because LocalConnector only keeps the image's path.
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName((string)song["cover"])), new byte[0]);
                // Naming files by track number, such as 1.wav, makes path order follow track order
                // as long as the numbers are single digits.
                var path = Path.Combine(folder, song["number"] + ".wav");
                // An empty 8-bit mono PCM WAV file.
                File.WriteAllBytes(path, Convert.FromHexString("524946462400000057415645666d74201000000001000100401f0000401f0000010008006461746100000000"));
                // The tags are written so that LocalConnector reads the same title, artist, album,
                // number and genre that the server reports.
                using (var file = TagLib.File.Create(path))
                {
                    file.Tag.Title = (string)song["name"];
                    file.Tag.Performers = new[] { (string)song["artist"] };
                    file.Tag.Album = (string)song["title"];
                    file.Tag.Track = (uint)song["number"];
                    file.Tag.Genres = new[] { (string)song["genre"] };
                    file.Save();
                }
            }
        }

        // A line for each event, up to the last line awaited and any that follow at once.
        static string Run(Source source, string query, Action<InfoSearcher> search, string last)
        {
            // Handlers add lines from whatever thread raises the events, and the test thread takes
            // them in order.
            var lines = new BlockingCollection<string>();
            var searcher = new InfoSearcher(new SearchInfo { Query = query }, source);
            searcher.TrackFoundEvent += (s, track) => lines.Add("track " + track.Title + "/" + track.Artist);
            searcher.TotalEntryFoundEvent += (s, total) => lines.Add("total " + total);
            searcher.TracksFoundEvent += (s, tracks, total) => lines.Add("tracks " + string.Join(",", tracks.Select(t => t.Title)) + " " + total);
            searcher.AlbumsFoundEvent += (s, albums, total) => lines.Add("albums " + string.Join(",", albums.Select(a => a.Title + "/" + a.Artist)) + " " + total);
            searcher.ArtistsFoundEvent += (s, artists, total) => lines.Add("artists " + string.Join(",", artists.Select(a => a.Name)) + " " + total);
            searcher.ArtistFoundEvent += (s, artist) => lines.Add("genre " + artist.Genre);
            searcher.AlbumFoundEvent += (s, album) => lines.Add("album " + Path.GetFileName(album.Cover));
            searcher.AlbumInfoChange += (s, album) => lines.Add("cover " + Path.GetFileName(album.Cover));
            searcher.SearchFinishedEvent += (s, e) => lines.Add("finished");
            searcher.SearchCanceledEvent += (s, e) => lines.Add("canceled");
            searcher.InfoSearcherTimeoutEvent += s => lines.Add("timeout");
            searcher.ErrorOccuredEvent += (s, e) => lines.Add("error");
            search(searcher);
            var text = "";
            string line;
            do
            {
                // Each line must arrive within 10 seconds. On failure, the message shows the lines
                // seen so far.
                Assert.True(lines.TryTake(out line, 10000), text);
                text += "; " + line;
            }
            while (line != last);
            while (lines.TryTake(out line, 300)) text += "; " + line;
            // Removes the "; " placed before the first line.
            return text.Substring(2);
        }

        /// <summary>
        /// Each entry holds a query, an action and the expected lines. Run waits for the last
        /// expected line. Jobs keyed by a given artist, track or album leave the query empty.
        /// </summary>
        static readonly Dictionary<string, (string Query, Action<InfoSearcher> Search, string Lines)> Jobs = new()
        {
            ["FindTracks"] = ("rain", s => s.FindTracks(), "total 2; track Rain/Moth; track Red Rain/Moth; finished"),
            ["FindAlbums"] = ("harbor", s => s.FindAlbums(), "albums Harbor/Moth 1"),
            ["FindArtists"] = ("finch", s => s.FindArtists(), "artists Finch 1"),
            ["FindArtistAlbums"] = ("", s => s.FindArtistAlbums(new Artist { Name = "Moth" }), "albums Harbor/Moth,Sky/Moth 2"),
            ["FindArtistTracks"] = ("", s => s.FindArtistTracks(new Artist { Name = "Finch" }), "tracks Gravel,Engine,Mile 3; finished"),
            ["FindSimilarTrack"] = ("", s => s.FindSimilarTrack(new Track { Title = "Tide", Artist = "Moth" }, 2), "track Rain/Moth; track Lamps/Moth; finished"),
            ["GetArtistAdditionInfo"] = ("", s => s.GetArtistAdditionInfo(new Artist { Name = "Finch" }), "genre Rock"),
            ["GetAlbumAdditionInfo"] = ("", s => s.GetAlbumAdditionInfo(new Album { Title = "Sky", Artist = "Moth" }), "album sky.jpg"),
            ["Stop, then FindTracksInAlbum"] = ("rain", s =>
            {
                // Stopping inside the first track handler means the expected lines hold only the
                // first track, followed by canceled.
                s.TrackFoundEvent += (o, track) => s.Stop();
                // Starting a new search from the canceled handler checks that the same searcher
                // runs again after a stop.
                s.SearchCanceledEvent += (o, e) => s.FindTracksInAlbum(new Album { Title = "Harbor", Artist = "Moth" });
                s.FindTracks();
            }, "total 2; track Rain/Moth; canceled; cover harbor.jpg; tracks Tide,Rain,Lamps 3; finished"),
        };

        /// <summary>
        /// Pairs each job with each Source value, giving one test case per pair.
        /// </summary>
        public static IEnumerable<object[]> Cases = Jobs.Keys.SelectMany(job => Enum.GetValues<Source>().Select(source => new object[] { job, source }));

        [Theory, MemberData(nameof(Cases))]
        public void JobAnswers(string job, Source source)
        {
            // The last line of the expected string is the line Run waits for.
            Assert.Equal(Jobs[job].Lines, Run(source, Jobs[job].Query, Jobs[job].Search, Jobs[job].Lines.Split("; ").Last()));
        }

        [Fact]
        public void ASearchWithNoAnswerTimesOut()
        {
            // This listener never answers, so a request sent to it hangs until it is cancelled.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var url = LastFmConnector.ApiUrl;
            LastFmConnector.ApiUrl = "http://" + silent.LocalEndpoint + "/";
            // Once its call is out, the first search's timeout cancels it, not the second.
            var lines = Run(Source.LastFm, "", s =>
            {
                s.Timeout = 1000;
                s.FindTracks();
                // Waits until the first request has actually connected before the second search
                // starts with a longer timeout.
                var call = silent.AcceptTcpClientAsync().Result;
                s.Timeout = 60000;
                s.FindAlbums();
                // Collecting garbage while KeepAlive holds the accepted client keeps its
                // connection open. The first request can then end only by timing out, not by the
                // socket closing.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.KeepAlive(call);
            }, "timeout");
            // The timed-out search must also report that it was canceled.
            Assert.Contains("canceled", lines);
            LastFmConnector.ApiUrl = url;
            silent.Stop();
        }

        [Fact]
        public void ErrorsReachTheCaller()
        {
            // Each source must raise an error event for an artist it has no albums for.
            foreach (var source in Enum.GetValues<Source>()) Run(source, "", s => s.FindArtistAlbums(new Artist { Name = "Nobody" }), "error");
            // This track has no title, so Call throws while escaping it before any request is
            // sent.
            Run(Source.LastFm, "", s => s.FindSimilarTrack(new Track { Artist = "Nobody" }, 1), "error");
            // The server answers artist.getInfo for an unknown artist with an error member, which
            // Call turns into an exception.
            Run(Source.LastFm, "", s => s.GetArtistAdditionInfo(new Artist { Name = "Nobody" }), "error");
            // This album has no title, so escaping it in Call throws before any request is sent.
            Run(Source.LastFm, "", s => s.GetAlbumAdditionInfo(new Album { Artist = "Nobody" }), "error");
        }
    }
}
