/*
 * Runs music-metadata searches in the background through one connector, picked in the constructor
 * by Source and set up with the SearchInfo. Each Find or Get method makes a new
 * CancellationTokenSource, stores it in the shared field and hands its token to the connector. It
 * then starts a task that calls the connector and reports results, failures or cancellation
 * through the events. Last, it arms a one-shot timer that cancels that search's source if the task
 * has not completed after Timeout milliseconds. Events are raised from the task or the timer
 * callback, so handlers may run off the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolraVio.Connector;
using SolraVio.Interface;

namespace SolraVio
{
    /// <summary>
    /// Carries a failure to ErrorOccuredEvent handlers. It is built either from a caught exception,
    /// with Message left null, or, in FindArtistAlbums, from a message with a null Exception.
    /// </summary>
    public class InfoSearcherErrorEventArgs : EventArgs
    {
        public InfoSearcherErrorEventArgs(Exception exception,string message = null)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class InfoSearcher
    {
        /// <summary>
        /// Chooses which connector the constructor creates.
        /// </summary>
        public enum Source
        {
            LastFm, ITunes,Local
        }

        /// <summary>
        /// Read when each search starts, in milliseconds. With 5000 the timer fires once, five
        /// seconds after the call. 0 fires at once, -1 never fires, and other negative values make
        /// Timer.Change throw.
        /// </summary>
        public int Timeout = 5000;

        #region Events
        /// <summary>
        /// TotalNumber is passed on from ConnectorResult.TotalNumber and may differ from the count
        /// of the sequence.
        /// </summary>
        public delegate void TracksFoundHandler(object sender, IEnumerable<Track> Track,int TotalNumber);
        public event TracksFoundHandler TracksFoundEvent;

        public delegate void AlbumsFoundHandler(object sender, IEnumerable<Album> Album, int TotalNumber);
        public event AlbumsFoundHandler AlbumsFoundEvent;

        public delegate void ArtistsFoundHandler(object sender, IEnumerable<Artist> Artist, int TotalNumber);
        public event ArtistsFoundHandler ArtistsFoundEvent;

        /// <summary>
        /// Raised once per track while the connector is still running, because OnTrackFound is
        /// handed to it as a callback in FindTracks and FindSimilarTrack.
        /// </summary>
        public delegate void TrackFoundHandler(object sender, Track track);
        public event TrackFoundHandler TrackFoundEvent;

        public delegate void ArtistFoundHandler(object sender, Artist artist);

        public event ArtistFoundHandler ArtistFoundEvent;

        public event AlbumFoundHander AlbumFoundEvent;
        public delegate void AlbumFoundHander(object sender, Album album);

        /// <summary>
        /// Handed to the connector as a callback by FindTracks only.
        /// </summary>
        public event TotalEntryFoundHander TotalEntryFoundEvent;
        public delegate void TotalEntryFoundHander(object sender, int Number);

        /// <summary>
        /// Raised by FindTracksInAlbum with the album object it passed to the connector, before the
        /// tracks are reported.
        /// </summary>
        public event AlbumInfoChangeHandler AlbumInfoChange;
        public delegate void AlbumInfoChangeHandler(object sender, Album Album);

        /// <summary>
        /// Raised with null EventArgs, and only by FindTracks, FindTracksInAlbum, FindArtistTracks
        /// and FindSimilarTrack.
        /// </summary>
        public event EventHandler SearchFinishedEvent;
        /// <summary>
        /// Handlers get an InfoSearcherErrorEventArgs and must cast to reach the exception or
        /// message.
        /// </summary>
        public event EventHandler ErrorOccuredEvent;
        public event EventHandler SearchCanceledEvent;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the check and the
        /// call does not leave a null to invoke.
        /// </summary>
        public void OnErrorOccuredEvent(InfoSearcherErrorEventArgs e)
        {
            var handler = ErrorOccuredEvent; if (handler != null) handler(this, e);
        }
        
        public void OnSearchCancelledEvent(EventArgs e)
        {
            var handler = SearchCanceledEvent; if (handler != null) handler(this, e);
        }

        private void OnTracksFound(IEnumerable<Track> arg,int TotalNumber)
        {
            if (TracksFoundEvent != null) TracksFoundEvent(this,arg,TotalNumber);
        }

        private void OnAlbumsFound(IEnumerable<Album> arg, int TotalNumber)
        {
            if (AlbumsFoundEvent != null) AlbumsFoundEvent(this, arg,TotalNumber);
        }

        private void OnArtistsFound(IEnumerable<Artist> arg, int TotalNumber)
        {
            if (ArtistsFoundEvent != null) ArtistsFoundEvent(this, arg,TotalNumber);
        }

        private void OnTrackFound(Track arg)
        {
            if (TrackFoundEvent != null) TrackFoundEvent(this, arg);
        }

        private void OnArtistFound(Artist arg)
        {
            if (ArtistFoundEvent != null) ArtistFoundEvent(this, arg);
        }

        private void OnAlbumFound(Album arg)
        {
            if (AlbumFoundEvent != null) AlbumFoundEvent(this, arg);
        }

        private void OnTotalEntryFound(int Number)
        {
            if (TotalEntryFoundEvent != null) TotalEntryFoundEvent(this, Number);
        }

        private void OnSearchFinishedEvent()
        {
            if (SearchFinishedEvent != null) SearchFinishedEvent(this, null);
        }

        private void OnAlbumInfoChange(Album Album)
        {
            if (AlbumInfoChange != null) AlbumInfoChange(this, Album);
        }

        #region timeout
        /// <summary>
        /// Raised from the timer's thread-pool callback after the search's source has already been
        /// cancelled.
        /// </summary>
        public event InfoSearcherTimeoutHander InfoSearcherTimeoutEvent;
        public delegate void InfoSearcherTimeoutHander(InfoSearcher sender);
        private void OnTimeout()
        {
            if (InfoSearcherTimeoutEvent != null) InfoSearcherTimeoutEvent(this);
        }
        #endregion
        #endregion
        /// <summary>
        /// The constructor body always replaces this field initializer with the connector for the
        /// chosen source.
        /// </summary>
        IConnector Connector = new LastFmConnector();
        /// <summary>
        /// Stop cancels this source if no search has been started yet; each search swaps in a new
        /// one.
        /// </summary>
        CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
        
        /// <summary>
        /// Initialize runs before the token is set, and before any search can use the connector.
        /// </summary>
        public InfoSearcher(SearchInfo searchInfo,Source source)
        {
            switch (source)
            {
                case Source.LastFm: Connector = new LastFmConnector(); break;
                case Source.ITunes: Connector = new ITunesConnector(); break;
                case Source.Local: Connector = new LocalConnector(); break;
                // Reached only by a Source value cast from an int outside the three named members.
                default: throw new Exception("Unexpected source site!");
            }
            Connector.Initialize(searchInfo);
                                    
            Connector.Token = CancellationTokenSource.Token;
        }

        public void FindTracks()
        {
            // The local copy is captured by the timer, so when a later call replaces the field,
            // this search's timeout still cancels its own source and not the newer one.
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    Connector.FindTracks(OnTrackFound, OnTotalEntryFound);
                    OnSearchFinishedEvent();
                }
                catch (Exception ex)
                {

                    // Cancellation by Stop or by the timeout comes out as SearchCanceledEvent, not
                    // as an error. After a timeout both events fire: the timer raises
                    // InfoSearcherTimeoutEvent, and if the connector then throws
                    // OperationCanceledException this path adds SearchCanceledEvent.
                    if (!(ex is OperationCanceledException)) OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(ex));
                    else OnSearchCancelledEvent(null);
                }
            }, CancellationTokenSource.Token);

            // Fires once after Timeout milliseconds and never repeats (period -1). If the task is
            // still running, it cancels this search's token source and raises the timeout event. The
            // Timer is its own state, so it is held until it fires.
            var timeout = new Timer((o) =>
            {
                // IsCompleted is also true for a faulted or cancelled task, so a search that has
                // already failed raises no timeout.
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindAlbums()
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;

            var task = Task.Factory.StartNew(() =>
            {
                // Filled in place by the connector; Entries and TotalNumber are read once it
                // returns.
                var result = new ConnectorResult();

                try
                {
                    Connector.FindAlbums(result);

                    // The as cast gives handlers null when Entries is not a List<Album>.
                    OnAlbumsFound(result.Entries as List<Album>, result.TotalNumber);
                }
                catch (Exception e)
                {
                    // Unlike FindTracks, a cancellation exception here, including one caused by
                    // the timeout, is reported as an error.
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindArtists()
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                var result = new ConnectorResult();

                try
                {
                    Connector.FindArtists(result);

                    // Handlers receive null when Entries is not a List<Artist>.
                    OnArtistsFound(result.Entries as List<Artist>, result.TotalNumber);
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindTracksInAlbum(Album album)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                var result = new ConnectorResult();

                try
                {
                    Connector.FindTracksInAlbum(album, result);

                    // The order is fixed: album info first, then the tracks, then the finished
                    // signal.
                    OnAlbumInfoChange(album);

                    OnTracksFound(result.Entries as List<Track>, result.TotalNumber);

                    OnSearchFinishedEvent();
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindArtistAlbums(Artist a)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                var result = new ConnectorResult();
                try
                {
                    Connector.FindArtistAlbums(a, result);
                    // The as cast is null both when the connector leaves Entries unset and when it
                    // holds another type; both cases take the error branch below.
                    var albums = result.Entries as List<Album>;

                    // The error carries no exception, only the message, so handlers must check
                    // Exception for null.
                    if (albums == null) OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(null,"Albums list is empty"));
                    else OnAlbumsFound(albums, result.TotalNumber);
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindArtistTracks(Artist a)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                var result = new ConnectorResult();
                try
                {
                    Connector.FindArtistTracks(a, result);

                    OnTracksFound(result.Entries as List<Track>, result.TotalNumber);

                    OnSearchFinishedEvent();
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void FindSimilarTrack(Track track,int maxcount)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    // maxcount is passed through unchanged, and each similar track is reported one
                    // at a time through OnTrackFound.
                    Connector.FindSimilarTracks(track,maxcount, OnTrackFound);
                    OnSearchFinishedEvent();
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            },CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if(!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void GetArtistAdditionInfo(Artist Artist)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            // The task is started without the token, so only the connector can react to
            // cancellation here.
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    Connector.GetArtistAdditionInfo(Artist);
                    // Reports the same Artist instance that was passed to the connector, not a new
                    // object.
                    OnArtistFound(Artist);
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            });

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        public void GetAlbumAdditionInfo(Album Album)
        {
            var source = CancellationTokenSource = new CancellationTokenSource();
            Connector.Token = source.Token;
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    Connector.GetAlbumAdditionInfo(Album);
                    // Reports the same Album instance that was handed to the connector.
                    OnAlbumFound(Album);
                }
                catch (Exception e)
                {
                    OnErrorOccuredEvent(new InfoSearcherErrorEventArgs(e));
                }
            }, CancellationTokenSource.Token);

            var timeout = new Timer((o) =>
            {
                if (!task.IsCompleted)
                {
                    source.Cancel();
                    OnTimeout();
                }
            });
            timeout.Change(Timeout, -1);
        }

        /// <summary>
        /// Cancels only the most recently stored source. Searches started earlier keep their own
        /// sources, which their timers can still cancel. Cancelling a source that is already
        /// cancelled has no further effect.
        /// </summary>
        public void Stop()
        {
            CancellationTokenSource.Cancel();
        }
    }
 }
