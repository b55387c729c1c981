/*
 * Launches rdmedia from the test output folder with MEDIA_SESSIONS naming sessions.txt in a
 * temporary folder, then checks the JSON it prints. Sessions rewrites that file, Start launches
 * the process, Within bounds each wait for output, and Run collects all of a one-shot run's
 * output. Dispose deletes the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Runs the built rdmedia as its reader does, on a sessions file in a temporary folder.
public class RdMediaTests : IDisposable
{
  /// <summary>
  /// xUnit builds a new instance for each test case, so no two tests share a sessions file.
  /// </summary>
  readonly string dir = Directory.CreateTempSubdirectory( "rdmedia" ).FullName;

  string Sessions( string text )
  {
    // Moved over the old file, so it is never read half-written.
    File.WriteAllText( Path.Combine( dir, "next" ), text );
    // The moved file keeps the write time of the file just written, so the stub's poll sees a new
    // time and reloads.
    File.Move( Path.Combine( dir, "next" ), Path.Combine( dir, "sessions.txt" ), true );
    return Path.Combine( dir, "sessions.txt" );
  }

  Process Start( string mode )
  {
    ProcessStartInfo i = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "rdmedia" ), mode ) { RedirectStandardInput = true, RedirectStandardOutput = true };
    i.Environment[ "MEDIA_SESSIONS" ] = Path.Combine( dir, "sessions.txt" );
    return Process.Start( i );
  }

  // Every read of the output gives up after 10 s.
  static T Within<T>( Task<T> read )
  {
    // Wait returns false on timeout, so a hung rdmedia fails the test instead of blocking it.
    Assert.True( read.Wait( 10000 ), "no output in time" );
    return read.Result;
  }

  // All that a one-shot run prints.
  string Run( string mode = "" )
  {
    // ReadToEndAsync finishes only when the process closes its output.
    using( Process p = Start( mode ) ) { return Within( p.StandardOutput.ReadToEndAsync() ); }
  }

  [Fact]
  public void OncePrintsTheSpotifySessionOrNothing()
  {
    // Only the Spotify line may print, its app id matched whatever its case; the title checks
    // escaping of quote, backslash and tab, and an empty thumbnail field gives null.
    Sessions( "chrome.exe|Playing|1|2|x|y|z|\nSPOTIFY.EXE|Paused|12.5|200|Say \"hi\" \\ now\t!|Ann|Alb|\n" );
    Assert.Equal( "{\"title\":\"Say \\\"hi\\\" \\\\ now\\u0009!\",\"artist\":\"Ann\",\"album\":\"Alb\",\"playing\":false,\"pos\":12.5,\"dur\":200.0,\"image\":null}\n", Run() );
    Sessions( "chrome.exe|Playing|1|2|x|y|z|\n" );
    Assert.Equal( "{}\n", Run() );
  }

  [Theory]
  [InlineData( "a.png", 3, "\"image\":\"data:image/png;base64,AQID\"}" )]
  [InlineData( "a", 3, "\"image\":\"data:image/jpeg;base64,AQID\"}" )]
  [InlineData( "a.png", 0, "\"image\":null}" )]
  public void ThumbCarriesTheThumbnailAsADataUrl( string name, int size, string end )
  {
    // The range keeps the first size bytes, so size 0 leaves an empty file.
    File.WriteAllBytes( Path.Combine( dir, name ), new byte[] { 1, 2, 3 }[ ..size ] );
    // Without an extension the stub's content type is empty, and the expected data URL falls back
    // to image/jpeg.
    Sessions( "Spotify.exe|Paused|1|2|T|A|B|" + name + "\n" );
    Assert.EndsWith( end + "\n", Run( "thumb" ) );
  }

  [Fact]
  public void PositionMovesOnWhilePlayingUpToTheEnd()
  {
    // A position of 250 past the end of 200 is expected to print as 200.
    Sessions( "Spotify.exe|Playing|250|200|T|A|B|\n" );
    Assert.Contains( "\"pos\":200.0,\"dur\":200.0", Run() );
    // Write time set 5 s back: 10 s plus 5 s of playing gives 15, with up to 2 s of slack for
    // startup.
    File.SetLastWriteTimeUtc( Sessions( "Spotify.exe|Playing|10|200|T|A|B|\n" ), DateTime.UtcNow.AddSeconds( -5 ) );
    Assert.InRange( double.Parse( Run().Split( "\"pos\":" )[ 1 ].Split( ',' )[ 0 ], CultureInfo.InvariantCulture ), 15, 17 );
  }

  [Fact]
  public void WatchPushesEachRealChangeUntilStdinCloses()
  {
    File.WriteAllBytes( Path.Combine( dir, "a.png" ), new byte[] { 1, 2, 3 } );
    File.WriteAllBytes( Path.Combine( dir, "b.png" ), new byte[] { 4, 5, 6 } );
    Sessions( "Spotify.exe|Playing|10|200|One|A|B|a.png\n" );
    using( Process p = Start( "watch" ) )
    {
      string line = Within( p.StandardOutput.ReadLineAsync() );
      // The position is left unchecked because it moves while Playing.
      Assert.StartsWith( "{\"title\":\"One\",\"artist\":\"A\",\"album\":\"B\",\"playing\":true,\"pos\":", line );
      Assert.EndsWith( ",\"dur\":200.0,\"image\":\"data:image/png;base64,AQID\"}", line );
      Sessions( "Spotify.exe|Paused|30|200|One|A|B|a.png\n" );
      // The image is null because the thumbnail is still a.png; the change to b.png below prints
      // it again.
      Assert.Equal( "{\"title\":\"One\",\"artist\":\"A\",\"album\":\"B\",\"playing\":false,\"pos\":30.0,\"dur\":200.0,\"image\":null}", Within( p.StandardOutput.ReadLineAsync() ) );
      // A rewrite that changes nothing prints nothing.
      Sessions( "Spotify.exe|Paused|30|200|One|A|B|a.png\n" );
      // Gives the poll time to reload the identical rewrite; a line printed for it would be read
      // in place of the one for Two.
      Thread.Sleep( 1000 );
      Sessions( "Spotify.exe|Paused|0|100|Two|A|B|b.png\n" );
      Assert.Equal( "{\"title\":\"Two\",\"artist\":\"A\",\"album\":\"B\",\"playing\":false,\"pos\":0.0,\"dur\":100.0,\"image\":\"data:image/png;base64,BAUG\"}", Within( p.StandardOutput.ReadLineAsync() ) );
      // Closing standard input is what ends watch mode.
      p.StandardInput.Close();
      Assert.True( p.WaitForExit( 10000 ) );
      Assert.Equal( 0, p.ExitCode );
    }
  }

  public void Dispose() { Directory.Delete( dir, true ); }
}
