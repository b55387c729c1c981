// Stands in for Windows' media session API (Windows.Media.Control), which runs only on Windows.
// Sessions come from the file named by MEDIA_SESSIONS, one a line, fields split by "|":
// app id|Playing or Paused|position s|end time s|title|artist|album|thumbnail path (empty: none).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Control
{
  /// <summary>
  /// Holds only Playing and Paused, unlike Windows, which also has Closed, Opened, Changing and
  /// Stopped.
  /// </summary>
  public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Playing, Paused }

  public sealed class PlaybackInfoChangedEventArgs { }
  public sealed class MediaPropertiesChangedEventArgs { }
  public sealed class TimelinePropertiesChangedEventArgs { }
  public sealed class SessionsChangedEventArgs { }

  public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
  {
    public string Title { get; internal set; }
    public string Artist { get; internal set; }
    public string AlbumTitle { get; internal set; }
    public RandomAccessStreamReference Thumbnail { get; internal set; }
  }

  /// <summary>
  /// Carries three timeline values, unlike Windows, which also gives StartTime, MinSeekTime and
  /// MaxSeekTime.
  /// </summary>
  public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
  {
    public TimeSpan Position { get; internal set; }
    public TimeSpan EndTime { get; internal set; }
    public DateTimeOffset LastUpdatedTime { get; internal set; }
  }

  public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
  {
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
  }

  public sealed class GlobalSystemMediaTransportControlsSession
  {
    GlobalSystemMediaTransportControlsSessionMediaProperties media;
    GlobalSystemMediaTransportControlsSessionTimelineProperties timeline;
    GlobalSystemMediaTransportControlsSessionPlaybackInfo playback;

    public string SourceAppUserModelId { get; internal set; }
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs> PlaybackInfoChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs> MediaPropertiesChanged;
    public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs> TimelinePropertiesChanged;

    public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
    {
      return new AsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties>( Task.FromResult( media ) );
    }

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { return timeline; }
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { return playback; }

    // Takes a line's fields; the position counts from the file's last write time.
    internal void Set( string[] f, string folder, DateTime written )
    {
      playback = new GlobalSystemMediaTransportControlsSessionPlaybackInfo { PlaybackStatus = Enum.Parse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>( f[ 1 ] ) };
      timeline = new GlobalSystemMediaTransportControlsSessionTimelineProperties
      {
        Position = TimeSpan.FromSeconds( double.Parse( f[ 2 ], CultureInfo.InvariantCulture ) ),
        EndTime = TimeSpan.FromSeconds( double.Parse( f[ 3 ], CultureInfo.InvariantCulture ) ),
        LastUpdatedTime = new DateTimeOffset( written )
      };
      media = new GlobalSystemMediaTransportControlsSessionMediaProperties
      {
        Title = f[ 4 ],
        Artist = f[ 5 ],
        AlbumTitle = f[ 6 ],
        Thumbnail = f[ 7 ].Length > 0 ? new RandomAccessStreamReference( Path.Combine( folder, f[ 7 ] ) ) : null
      };
    }

    internal void RaiseChanged()
    {
      // Every reload of the file raises all three events for a kept session, even when its line is
      // unchanged, unlike Windows, which raises each event when its own part of the session
      // changes.
      PlaybackInfoChanged?.Invoke( this, new PlaybackInfoChangedEventArgs() );
      MediaPropertiesChanged?.Invoke( this, new MediaPropertiesChangedEventArgs() );
      TimelinePropertiesChanged?.Invoke( this, new TimelinePropertiesChangedEventArgs() );
    }
  }

  public sealed class GlobalSystemMediaTransportControlsSessionManager
  {
    readonly string path = Environment.GetEnvironmentVariable( "MEDIA_SESSIONS" );
    readonly object reload = new object();
    readonly Timer poll;
    DateTime written;
    GlobalSystemMediaTransportControlsSession[] sessions = new GlobalSystemMediaTransportControlsSession[ 0 ];

    public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, SessionsChangedEventArgs> SessionsChanged;

    GlobalSystemMediaTransportControlsSessionManager()
    {
      // With MEDIA_SESSIONS unset there are never any sessions and no polling, unlike Windows,
      // which lists the system's media sessions.
      if( path == null ) return;
      Load();
      // Reloads the file whenever its last write time moves.
      poll = new Timer( _ => { lock( reload ) { if( File.GetLastWriteTimeUtc( path ) != written ) Load(); } }, null, 100, 100 );
    }

    public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
    {
      return new AsyncOperation<GlobalSystemMediaTransportControlsSessionManager>( Task.Run( () => new GlobalSystemMediaTransportControlsSessionManager() ) );
    }

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return sessions; }

    // A known app id keeps its session object and raises its changed events; app ids that come
    // or go raise SessionsChanged.
    void Load()
    {
      written = File.GetLastWriteTimeUtc( path );
      string folder = Path.GetDirectoryName( Path.GetFullPath( path ) );
      List<GlobalSystemMediaTransportControlsSession> now = new List<GlobalSystemMediaTransportControlsSession>();
      foreach( string line in File.Exists( path ) ? File.ReadAllLines( path ) : new string[ 0 ] )
      {
        string[] f = line.Split( '|' );
        if( f.Length < 8 ) continue;
        GlobalSystemMediaTransportControlsSession s = sessions.FirstOrDefault( x => x.SourceAppUserModelId == f[ 0 ] ) ?? new GlobalSystemMediaTransportControlsSession { SourceAppUserModelId = f[ 0 ] };
        s.Set( f, folder, written );
        now.Add( s );
      }
      GlobalSystemMediaTransportControlsSession[] old = sessions;
      sessions = now.ToArray();
      if( !old.SequenceEqual( sessions ) ) SessionsChanged?.Invoke( this, new SessionsChangedEventArgs() );
      foreach( GlobalSystemMediaTransportControlsSession s in sessions.Intersect( old ) ) s.RaiseChanged();
    }
  }
}
