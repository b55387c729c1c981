/*
 * Finds the media session whose app id contains "spotify" (ignoring case) and prints one JSON
 * object per line with its title, artist, album, playing flag, projected position, duration and an
 * optional thumbnail data URL. In one-shot mode Main waits up to five seconds for Run. In watch
 * mode Hook keeps change handlers on the current matching session, and each event calls Kick,
 * which re-arms a one-shot timer whose callback runs Send under wSendLock. Send builds the same
 * JSON synchronously, includes the thumbnail once per artist|title, and drops repeated image-less
 * lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

// Presents Spotify's media info as JSON lines on stdout. It runs once by
// default ("thumb" adds a base64 data-URL thumbnail). Started with "watch",
// it stays resident and pushes an update whenever playback state, track, or
// session changes.
internal static class RdMedia
{
  // Track (artist|title) whose thumbnail has already been sent.
  static string wImgFor = null;
  /// <summary>
  /// Last line Send wrote; a new line is dropped only when it equals this and has no image, or is
  /// "{}".
  /// </summary>
  static string wLast = null;

  static string Js( string s )
  {
    if( s == null ) return "null";
    StringBuilder b = new StringBuilder( "\"" );
    foreach( char c in s )
    {
      if( c == '"' || c == '\\' ) b.Append( '\\' ).Append( c );
      else if( c < 0x20 ) b.AppendFormat( "\\u{0:x4}", (int) c );
      else b.Append( c );
    }
    return b.Append( '"' ).ToString();
  }

  /// <summary>
  /// Uses the first matching session, or returns "{}". If playing, it adds the time elapsed since
  /// LastUpdatedTime to the position: 10.0 s, updated 2.5 s ago, gives 12.5 s.
  /// </summary>
  static async Task<string> Run( bool thumb )
  {
    GlobalSystemMediaTransportControlsSessionManager m = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
    GlobalSystemMediaTransportControlsSession s = m.GetSessions().FirstOrDefault( x => x.SourceAppUserModelId != null && x.SourceAppUserModelId.IndexOf( "spotify", StringComparison.OrdinalIgnoreCase ) >= 0 );
    if( s == null ) return "{}";
    GlobalSystemMediaTransportControlsSessionMediaProperties prop = await s.TryGetMediaPropertiesAsync();
    GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
    GlobalSystemMediaTransportControlsSessionPlaybackInfo pi = s.GetPlaybackInfo();
    bool playing = pi.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
    double pos = tl.Position.TotalSeconds;
    // Reported position is frozen at LastUpdatedTime while playing; project it.
    if( playing ) pos += ( DateTimeOffset.Now - tl.LastUpdatedTime ).TotalSeconds;
    // Only clamp to a real duration — an unset end time can be zero.
    double dur = tl.EndTime.TotalSeconds;
    if( dur > 0 && pos > dur ) pos = dur;

    string img = null;
    if( thumb && prop.Thumbnail != null )
    {
      using( IRandomAccessStreamWithContentType f = await prop.Thumbnail.OpenReadAsync() )
      {
        // A thumbnail of zero bytes or of 2,000,000 bytes or more is skipped, so image stays null.
        if( f.Size > 0 && f.Size < 2000000 )
        {
          byte[] b = new byte[ f.Size ];
          using( Stream st = f.AsStreamForRead() )
          {
            int got = 0;
            // Read can return fewer bytes than asked, so this loops until the buffer is full or
            // the stream ends.
            while( got < b.Length )
            {
              int n = st.Read( b, got, b.Length - got );
              if( n <= 0 ) break;
              got += n;
            }
          }
          img = "data:" + ( string.IsNullOrEmpty( f.ContentType ) ? "image/jpeg" : f.ContentType ) + ";base64," + Convert.ToBase64String( b );
        }
      }
    }
    // Invariant culture with one decimal keeps a comma-decimal locale from breaking the JSON:
    // 12.46 becomes 12.5.
    return "{\"title\":" + Js( prop.Title ) + ",\"artist\":" + Js( prop.Artist ) + ",\"album\":" + Js( prop.AlbumTitle ) + ",\"playing\":" + ( playing ? "true" : "false" ) + ",\"pos\":" + pos.ToString( "0.0", CultureInfo.InvariantCulture ) + ",\"dur\":" + dur.ToString( "0.0", CultureInfo.InvariantCulture ) + ",\"image\":" + Js( img ) + "}";
  }

  /// <summary>
  /// Guards wCur and wTimer, which Hook, Kick, Send, event handlers and both timers reach from
  /// different threads.
  /// </summary>
  static readonly object wLock = new object();
  // Lets one Send run at a time, so a slow Send is neither doubled nor overtaken by the next.
  static readonly object wSendLock = new object();
  static GlobalSystemMediaTransportControlsSessionManager wMgr;
  static GlobalSystemMediaTransportControlsSession wCur;
  static Timer wTimer;

  // Push a fresh status soon (coalescing bursts), on the shared lock.
  static void Kick()
  {
    // Each call restarts a 200 ms single-shot countdown, so a burst of events yields one Send
    // after it goes quiet. Before Watch creates wTimer this does nothing.
    lock( wLock ) { if( wTimer != null ) wTimer.Change( 200, Timeout.Infinite ); }
  }

  /// <summary>
  /// Moves the three handlers from the old session to the new one only when the matching session
  /// has changed. It always ends with Kick, so the 30-second re-poll also refreshes the position.
  /// </summary>
  static void Hook()
  {
    GlobalSystemMediaTransportControlsSession now;
    try
    { now = wMgr.GetSessions().FirstOrDefault( x => x.SourceAppUserModelId != null && x.SourceAppUserModelId.IndexOf( "spotify", StringComparison.OrdinalIgnoreCase ) >= 0 ); }
    catch { now = null; }
    lock( wLock )
    {
      if( now != wCur )
      {
        if( wCur != null )
        {
          // Errors while detaching are ignored so that a session that is already gone cannot block
          // rebinding.
          try
          {
            wCur.PlaybackInfoChanged -= OnPb;
            wCur.MediaPropertiesChanged -= OnMp;
            wCur.TimelinePropertiesChanged -= OnTl;
          }
          catch { }
        }
        wCur = now;
        if( now != null )
        {
          now.PlaybackInfoChanged += OnPb;
          now.MediaPropertiesChanged += OnMp;
          now.TimelinePropertiesChanged += OnTl;
        }
      }
    }
    Kick();
  }

  static void OnPb( GlobalSystemMediaTransportControlsSession a, PlaybackInfoChangedEventArgs b ) { Kick(); }
  static void OnMp( GlobalSystemMediaTransportControlsSession a, MediaPropertiesChangedEventArgs b ) { Kick(); }
  static void OnTl( GlobalSystemMediaTransportControlsSession a, TimelinePropertiesChangedEventArgs b ) { Kick(); }

  // A periodic tick drives position and rebinding; identical pushes are
  // suppressed below.
  static void Send()
  {
    try
    {
      GlobalSystemMediaTransportControlsSession s;
      string json;
      // Takes a snapshot of the session under the lock and then works outside it, so the slow
      // calls below do not hold up Hook or Kick.
      lock( wLock ) { s = wCur; }
      if( s == null ) json = "{}";
      else
      {
        GlobalSystemMediaTransportControlsSessionMediaProperties prop = s.TryGetMediaPropertiesAsync().AsTask().Result;
        GlobalSystemMediaTransportControlsSessionTimelineProperties tl = s.GetTimelineProperties();
        GlobalSystemMediaTransportControlsSessionPlaybackInfo pi = s.GetPlaybackInfo();
        bool playing = pi.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        double pos = tl.Position.TotalSeconds;
        if( playing ) pos += ( DateTimeOffset.Now - tl.LastUpdatedTime ).TotalSeconds;
        double dur = tl.EndTime.TotalSeconds;
        if( dur > 0 && pos > dur ) pos = dur;
        // A null artist and title "B" give the key "|B".
        string key = ( prop.Artist ?? "" ) + "|" + ( prop.Title ?? "" );
        string img = null;
        // wImgFor is set only after a successful read, so a failed read is tried again on the next
        // Send.
        if( key != wImgFor && prop.Thumbnail != null )
        {
          try
          {
            using( IRandomAccessStreamWithContentType f = prop.Thumbnail.OpenReadAsync().AsTask().Result )
            {
              if( f.Size > 0 && f.Size < 2000000 )
              {
                byte[] b = new byte[ f.Size ];
                using( Stream st = f.AsStreamForRead() )
                {
                  int got = 0;
                  while( got < b.Length ) { int n = st.Read( b, got, b.Length - got ); if( n <= 0 ) break; got += n; }
                }
                img = "data:" + ( string.IsNullOrEmpty( f.ContentType ) ? "image/jpeg" : f.ContentType ) + ";base64," + Convert.ToBase64String( b );
                wImgFor = key;
              }
            }
          }
          catch { img = null; }
        }
        json = "{\"title\":" + Js( prop.Title ) + ",\"artist\":" + Js( prop.Artist ) + ",\"album\":" + Js( prop.AlbumTitle ) + ",\"playing\":" + ( playing ? "true" : "false" ) + ",\"pos\":" + pos.ToString( "0.0", CultureInfo.InvariantCulture ) + ",\"dur\":" + dur.ToString( "0.0", CultureInfo.InvariantCulture ) + ",\"image\":" + Js( img ) + "}";
      }
      // Lines that carry an image are never suppressed but are still stored in wLast. Two
      // identical image-less lines in a row, typically while paused, print once.
      string cmp = json.Contains( "\"image\":null" ) || json == "{}" ? json : null;
      if( cmp != null && cmp == wLast ) return;
      wLast = cmp ?? json;
      Console.WriteLine( json );
      Console.Out.Flush();
    }
    catch { }
  }

  static void Watch()
  {
    wMgr = GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().Result;
    // Created disarmed; only Kick starts it. Runs under wSendLock so two Sends never overlap.
    wTimer = new Timer( _ => { lock( wSendLock ) { Send(); } }, null, Timeout.Infinite, Timeout.Infinite );
    wMgr.SessionsChanged += ( a, b ) => Hook();
    Hook();
    // GC.KeepAlive below keeps this periodic re-hook timer referenced until stdin closes, so it is
    // not collected.
    Timer keep = new Timer( _ => Hook(), null, 30000, 30000 );
    // Blocks until stdin reaches end of file; the content of the lines read is ignored.
    while( Console.In.ReadLine() != null ) { }
    GC.KeepAlive( keep );
  }

  static int Main( string[] args )
  {
    // UTF-8 without a BOM, so the first JSON line has no stray prefix bytes.
    Console.OutputEncoding = new UTF8Encoding( false );
    if( args.Length > 0 && args[ 0 ] == "watch" )
    {
      try { Watch(); }
      catch { Console.WriteLine( "{\"error\":\"watch\"}" ); }
      return 0;
    }
    try
    {
      Task<string> t = Run( args.Length > 0 && args[ 0 ] == "thumb" );
      // If Run takes more than five seconds, the process prints "{}" instead; the exit code is 0
      // on every path.
      if( t.Wait( 5000 ) ) Console.WriteLine( t.Result );
      else Console.WriteLine( "{}" );
    }
    catch { Console.WriteLine( "{}" ); }
    return 0;
  }
}
