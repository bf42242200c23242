/*
 * Answers lookups from the Last.fm web API. Call builds one GET request from a method name and
 * name/value pairs, waits for it and turns an error member in the answer into an exception. Each
 * lookup then maps the relevant JSON array into Track, Album or Artist objects. List totals come
 * from the service's own count fields rather than from the list length. Token cancels requests and
 * is checked between streamed tracks.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using SolraVio.Interface;

namespace SolraVio.Connector
{
    public class LastFmConnector : IConnector
    {
        public static string ApiUrl = Environment.GetEnvironmentVariable("LASTFM_API_URL") ?? "https://ws.audioscrobbler.com/2.0/";
        /// <summary>
        /// May be unset; Call then sends an empty key instead of failing locally.
        /// </summary>
        public static string ApiKey = Environment.GetEnvironmentVariable("LASTFM_API_KEY");
        static readonly HttpClient Client = new HttpClient();
        SearchInfo Info;

        public CancellationToken Token { get; set; }

        public void Initialize(SearchInfo searchInfo)
        {
            Info = searchInfo;
        }

        JObject Call(string method, params string[] parameters)
        {
            // ApiUrl must not carry a query string of its own, since this one starts with "?".
            var url = ApiUrl + "?format=json&method=" + method + "&api_key=" + Uri.EscapeDataString(ApiKey ?? "");
            // Parameters alternate between name and value, and only values are escaped; ("artist",
            // "Moth") appends &artist=Moth. A null value, such as a track without a title, makes
            // EscapeDataString throw ArgumentNullException before any request.
            for (int i = 0; i < parameters.Length; i += 2) url += "&" + parameters[i] + "=" + Uri.EscapeDataString(parameters[i + 1]);
            // The HTTP status is not inspected, and the body is parsed whatever it is. Failures
            // are therefore recognised only through the JSON check below.
            var answer = JObject.Parse(Client.GetAsync(url, Token).GetAwaiter().GetResult().Content.ReadAsStringAsync(Token).GetAwaiter().GetResult());
            // An answer with an error member, such as one for an unknown artist, becomes an
            // exception carrying the service's message.
            if (answer["error"] != null) throw new Exception((string)answer["message"]);
            return answer;
        }

        // "artist" is a name in some answers and an object in others.
        static Track ToTrack(JToken track)
        {
            // SelectToken gives null when artist is a plain string, so the fallback reads that
            // string instead.
            return new Track { Title = (string)track["name"], Artist = (string)(track.SelectToken("artist.name") ?? track["artist"]) };
        }

        static Album ToAlbum(JToken album)
        {
            // The last entry of the image array supplies the cover.
            return new Album { Title = (string)album["name"], Artist = (string)(album.SelectToken("artist.name") ?? album["artist"]), Cover = (string)album["image"].Last["#text"] };
        }

        public void FindTracks(Action<Track> trackFound, Action<int> totalFound)
        {
            var results = Call("track.search", "track", Info.Query)["results"];
            // The total is reported before any track and comes from the service's count, not from
            // the streamed list.
            totalFound((int)results["opensearch:totalResults"]);
            foreach (var track in results["trackmatches"]["track"])
            {
                Token.ThrowIfCancellationRequested();
                trackFound(ToTrack(track));
            }
        }

        public void FindAlbums(ConnectorResult result)
        {
            var results = Call("album.search", "album", Info.Query)["results"];
            // The total is the service's count of all matches rather than the length of the
            // returned list.
            result.Fill(results["albummatches"]["album"].Select(ToAlbum).ToList(), (int)results["opensearch:totalResults"]);
        }

        public void FindArtists(ConnectorResult result)
        {
            var results = Call("artist.search", "artist", Info.Query)["results"];
            result.Fill(results["artistmatches"]["artist"].Select(a => new Artist { Name = (string)a["name"] }).ToList(), (int)results["opensearch:totalResults"]);
        }

        public void FindTracksInAlbum(Album album, ConnectorResult result)
        {
            // album.getInfo is keyed by both artist and album name. Its image replaces the
            // caller's album.Cover before the tracks are listed.
            var info = Call("album.getInfo", "artist", album.Artist, "album", album.Title)["album"];
            album.Cover = (string)info["image"].Last["#text"];
            result.Fill(info["tracks"]["track"].Select(ToTrack).ToList());
        }

        public void FindArtistAlbums(Artist artist, ConnectorResult result)
        {
            var top = Call("artist.getTopAlbums", "artist", artist.Name)["topalbums"];
            var albums = top["album"].Select(ToAlbum).ToList();
            // An empty album list becomes null Entries, while the total still comes from
            // @attr.total.
            result.Fill(albums.Count == 0 ? null : albums, (int)top["@attr"]["total"]);
        }

        public void FindArtistTracks(Artist artist, ConnectorResult result)
        {
            var top = Call("artist.getTopTracks", "artist", artist.Name)["toptracks"];
            result.Fill(top["track"].Select(ToTrack).ToList(), (int)top["@attr"]["total"]);
        }

        public void FindSimilarTracks(Track track, int maxCount, Action<Track> trackFound)
        {
            // maxCount goes to the service as limit, so here the service decides which tracks are
            // similar and how many come back.
            foreach (var similar in Call("track.getSimilar", "artist", track.Artist, "track", track.Title, "limit", maxCount.ToString())["similartracks"]["track"])
            {
                Token.ThrowIfCancellationRequested();
                trackFound(ToTrack(similar));
            }
        }

        public void GetArtistAdditionInfo(Artist artist)
        {
            // Uses the first tag's name as the genre. SelectToken yields null when the tag array
            // is empty.
            artist.Genre = (string)Call("artist.getInfo", "artist", artist.Name).SelectToken("artist.tags.tag[0].name");
        }

        public void GetAlbumAdditionInfo(Album album)
        {
            // Runs the album lookup only for its effect on album.Cover and discards the track
            // list.
            FindTracksInAlbum(album, new ConnectorResult());
        }
    }
}
