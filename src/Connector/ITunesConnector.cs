/*
 * Answers lookups from the iTunes Search API. Each method sends one blocking search request to
 * ApiUrl and reshapes the JSON results into Track, Album or Artist objects. It then passes them on
 * through callbacks or a ConnectorResult. Lookups keyed by an artist search for that artist's name
 * and then keep only results whose artistName equals it exactly. Token cancels the request and is
 * checked between streamed tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolraVio.Interface;

namespace SolraVio.Connector
{
    public class ITunesConnector : IConnector
    {
        /// <summary>
        /// Public and writable, so it can be replaced after the type loads. It must end with a
        /// slash, because the search path is appended directly.
        /// </summary>
        public static string ApiUrl = Environment.GetEnvironmentVariable("ITUNES_API_URL") ?? "https://itunes.apple.com/";
        /// <summary>
        /// Shared by all instances. Each request blocks through GetResult, so the calling thread
        /// waits until the answer arrives or Token cancels it.
        /// </summary>
        static readonly HttpClient Client = new HttpClient();
        SearchInfo Info;

        public CancellationToken Token { get; set; }

        public void Initialize(SearchInfo searchInfo)
        {
            Info = searchInfo;
        }

        JObject Search(string term, string entity)
        {
            // Only the term is escaped; entity is inserted as given.
            return JObject.Parse(Client.GetStringAsync(ApiUrl + "search?term=" + Uri.EscapeDataString(term) + "&media=music&entity=" + entity, Token).GetAwaiter().GetResult());
        }

        IEnumerable<JToken> ByArtist(string artist, string entity, string term)
        {
            // A text search can also return other artists, so the exact, case-sensitive comparison
            // on artistName keeps only the wanted one.
            return Search(term, entity)["results"].Where(r => (string)r["artistName"] == artist);
        }

        static Track ToTrack(JToken song)
        {
            return new Track { Title = (string)song["trackName"], Artist = (string)song["artistName"], Album = (string)song["collectionName"] };
        }

        static Album ToAlbum(JToken album)
        {
            return new Album { Title = (string)album["collectionName"], Artist = (string)album["artistName"], Cover = (string)album["artworkUrl100"] };
        }

        public void FindTracks(Action<Track> trackFound, Action<int> totalFound)
        {
            var answer = Search(Info.Query, "song");
            // The total is reported before any track and equals the number of results in this
            // answer.
            totalFound((int)answer["resultCount"]);
            foreach (var song in answer["results"])
            {
                Token.ThrowIfCancellationRequested();
                trackFound(ToTrack(song));
            }
        }

        public void FindAlbums(ConnectorResult result)
        {
            result.Fill(Search(Info.Query, "album")["results"].Select(ToAlbum).ToList());
        }

        public void FindArtists(ConnectorResult result)
        {
            result.Fill(Search(Info.Query, "musicArtist")["results"].Select(a => new Artist { Name = (string)a["artistName"] }).ToList());
        }

        public void FindTracksInAlbum(Album album, ConnectorResult result)
        {
            // Searches for "artist title", keeps songs whose collectionName equals the title and
            // orders them by trackNumber. For example, Harbor by Moth searches "Moth Harbor".
            var songs = ByArtist(album.Artist, "song", album.Artist + " " + album.Title).Where(s => (string)s["collectionName"] == album.Title).OrderBy(s => (int)s["trackNumber"]).ToList();
            // Overwrites the caller's album cover with the first song's artwork. With no songs,
            // the null-conditional sets Cover to null.
            album.Cover = (string)songs.FirstOrDefault()?["artworkUrl100"];
            result.Fill(songs.Select(ToTrack).ToList());
        }

        public void FindArtistAlbums(Artist artist, ConnectorResult result)
        {
            var albums = ByArtist(artist.Name, "album", artist.Name).Select(ToAlbum).ToList();
            // An artist with no albums gets null Entries and a total of 0, not an empty list.
            result.Fill(albums.Count == 0 ? null : albums, albums.Count);
        }

        public void FindArtistTracks(Artist artist, ConnectorResult result)
        {
            result.Fill(ByArtist(artist.Name, "song", artist.Name).Select(ToTrack).ToList());
        }

        public void FindSimilarTracks(Track track, int maxCount, Action<Track> trackFound)
        {
            // Drops only songs with the same title. Take runs after that filter, so up to maxCount
            // of the artist's other songs are reported.
            foreach (var song in ByArtist(track.Artist, "song", track.Artist).Where(s => (string)s["trackName"] != track.Title).Take(maxCount))
            {
                Token.ThrowIfCancellationRequested();
                trackFound(ToTrack(song));
            }
        }

        public void GetArtistAdditionInfo(Artist artist)
        {
            // The genre comes from the first exact-name artist result. With none, Genre becomes
            // null.
            artist.Genre = (string)ByArtist(artist.Name, "musicArtist", artist.Name).FirstOrDefault()?["primaryGenreName"];
        }

        public void GetAlbumAdditionInfo(Album album)
        {
            // Runs the album lookup only for its effect on album.Cover and discards the track
            // list.
            FindTracksInAlbum(album, new ConnectorResult());
        }
    }
}
