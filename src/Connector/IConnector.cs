/*
 * Defines the contract each music source implements and the holder that list lookups fill.
 * Initialize stores the query, so it must run before any lookup that reads it. Streaming lookups
 * report through callbacks, and list lookups report through a ConnectorResult.
 */
using System;
using System.Collections;
using System.Threading;
using SolraVio.Interface;

namespace SolraVio.Connector
{
    public interface IConnector
    {
        CancellationToken Token { get; set; }
        void Initialize(SearchInfo searchInfo);
        void FindTracks(Action<Track> trackFound, Action<int> totalFound);
        void FindAlbums(ConnectorResult result);
        void FindArtists(ConnectorResult result);
        void FindTracksInAlbum(Album album, ConnectorResult result);
        void FindArtistAlbums(Artist artist, ConnectorResult result);
        void FindArtistTracks(Artist artist, ConnectorResult result);
        void FindSimilarTracks(Track track, int maxCount, Action<Track> trackFound);
        void GetArtistAdditionInfo(Artist artist);
        void GetAlbumAdditionInfo(Album album);
    }

    public class ConnectorResult
    {
        public IList Entries { get; set; }
        public int TotalNumber { get; set; }

        /// <summary>
        /// Keeps the list as given and takes TotalNumber from total, or from entries.Count when
        /// total is null. A null list therefore needs an explicit total, as in Fill(null, 0).
        /// </summary>
        public void Fill(IList entries, int? total = null)
        {
            Entries = entries;
            TotalNumber = total ?? entries.Count;
        }
    }
}
