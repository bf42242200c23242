// Stand-in for the Last.fm and iTunes web APIs, which can't be reached here: answers from catalog.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MusicServices
{
    public class MusicServer
    {
        static readonly JArray Catalog = JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
        public static readonly List<JObject> Songs = Catalog.SelectMany(a => a["tracks"].Select((t, i) => new JObject((JObject)a) { ["name"] = t, ["number"] = i + 1 })).ToList();
        readonly HttpListener Listener = new HttpListener();

        public void Start(string prefix)
        {
            Listener.Prefixes.Add(prefix);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = Listener.GetContext();
                    var query = context.Request.QueryString;
                    // Any path ending in /search gets an iTunes-shaped answer and every other path
                    // a Last.fm one. The api_key is never checked, whereas Last.fm answers an
                    // invalid key with an error.
                    var answer = JObject.FromObject(context.Request.Url.AbsolutePath.EndsWith("/search") ? ITunes(query) : LastFm(query));
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer.ToString()));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static bool Has(string words, params JToken[] names)
        {
            return words.Split(' ').All(w => string.Join(" ", names).Contains(w, StringComparison.OrdinalIgnoreCase));
        }

        static object Track(JToken song)
        {
            return new { name = song["name"], artist = new { name = song["artist"] } };
        }

        static object Image(JToken album)
        {
            return new[] { new Dictionary<string, JToken> { ["#text"] = album["cover"] } };
        }

        static object Album(JToken album, object artist)
        {
            return new { name = album["title"], artist, image = Image(album) };
        }

        static object Search(string kind, IEnumerable<object> matches)
        {
            // Returns every match at once, while Last.fm's search methods page their results, 30
            // per page by default.
            return new { results = new Dictionary<string, object> { ["opensearch:totalResults"] = matches.Count().ToString(), [kind + "matches"] = new Dictionary<string, object> { [kind] = matches } } };
        }

        static object Top(string kind, IEnumerable<object> entries)
        {
            return new Dictionary<string, object> { ["top" + kind + "s"] = new Dictionary<string, object> { [kind] = entries, ["@attr"] = new { total = entries.Count().ToString() } } };
        }

        static object LastFm(NameValueCollection query)
        {
            var method = query["method"];
            var albums = Catalog.Where(a => (string)a["artist"] == query["artist"]).ToList();
            var songs = Songs.Where(s => (string)s["artist"] == query["artist"]).ToList();
            var album = albums.FirstOrDefault(a => (string)a["title"] == query["album"]);
            if (method.Contains(".get") && albums.Count == 0) return new { error = 6, message = "The artist you supplied could not be found" };
            switch (method)
            {
                case "track.search":
                    return Search("track", Songs.Where(s => Has(query["track"], s["name"])).Select(s => new { name = s["name"], artist = s["artist"] }));
                case "album.search":
                    return Search("album", Catalog.Where(a => Has(query["album"], a["title"])).Select(a => Album(a, a["artist"])));
                case "artist.search":
                    return Search("artist", Catalog.Select(a => (string)a["artist"]).Distinct().Where(n => Has(query["artist"], n)).Select(n => new { name = n }));
                case "album.getInfo":
                    if (album == null) return new { error = 6, message = "Album not found" };
                    return new { album = new { image = Image(album), tracks = new { track = songs.Where(s => (string)s["title"] == query["album"]).Select(Track) } } };
                case "artist.getTopAlbums":
                    return Top("album", albums.Select(a => Album(a, new { name = a["artist"] })));
                case "artist.getTopTracks":
                    return Top("track", songs.Select(Track));
                case "track.getSimilar":
                    return new { similartracks = new { track = songs.Where(s => (string)s["name"] != query["track"]).Take(int.Parse(query["limit"])).Select(Track) } };
                default:
                    return new { artist = new { tags = new { tag = new[] { new { name = albums[0]["genre"] } } } } };
            }
        }

        static object ITunes(NameValueCollection query)
        {
            var term = query["term"];
            switch (query["entity"])
            {
                case "song":
                    return Found(Songs.Where(s => Has(term, s["artist"], s["title"], s["name"])).Select(s => new { artistName = s["artist"], collectionName = s["title"], trackName = s["name"], trackNumber = s["number"], artworkUrl100 = s["cover"] }));
                case "album":
                    return Found(Catalog.Where(a => Has(term, a["artist"], a["title"])).Select(a => new { artistName = a["artist"], collectionName = a["title"], artworkUrl100 = a["cover"] }));
                default:
                    return Found(Catalog.GroupBy(a => (string)a["artist"]).Where(g => Has(term, g.Key)).Select(g => new { artistName = g.Key, primaryGenreName = g.First()["genre"] }));
            }
        }

        static object Found(IEnumerable<object> results)
        {
            // No limit is applied here, while the iTunes Search API returns at most 50 results by
            // default.
            return new { resultCount = results.Count(), results };
        }
    }
}
