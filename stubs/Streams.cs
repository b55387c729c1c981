// Stands in for Windows' async operations (Windows.Foundation), streams (Windows.Storage.Streams)
// and the WinRT interop extensions, which run only on Windows. Streams are read from files.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
  public interface IAsyncOperation<TResult>
  {
    Task<TResult> AsTask();
  }

  // An operation that runs as a task.
  internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
  {
    readonly Task<TResult> task;
    internal AsyncOperation( Task<TResult> task ) { this.task = task; }
    public Task<TResult> AsTask() { return task; }
  }

  public delegate void TypedEventHandler<TSender, TResult>( TSender sender, TResult args );
}

namespace Windows.Storage.Streams
{
  public interface IRandomAccessStreamWithContentType : IDisposable
  {
    ulong Size { get; }
    string ContentType { get; }
  }

  // A thumbnail file, opened for reading on request.
  public sealed class RandomAccessStreamReference
  {
    readonly string path;
    internal RandomAccessStreamReference( string path ) { this.path = path; }

    public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
    {
      return new AsyncOperation<IRandomAccessStreamWithContentType>( Task.Run<IRandomAccessStreamWithContentType>( () => new FileStreamWithContentType( path ) ) );
    }
  }

  // An open file; its content type is image/ plus the file's extension, or empty without one.
  internal sealed class FileStreamWithContentType : IRandomAccessStreamWithContentType
  {
    internal readonly FileStream File;
    public string ContentType { get; }
    public ulong Size { get { return (ulong) File.Length; } }

    internal FileStreamWithContentType( string path )
    {
      File = System.IO.File.OpenRead( path );
      string ext = Path.GetExtension( path );
      ContentType = ext.Length > 0 ? "image/" + ext.Substring( 1 ) : "";
    }

    public void Dispose() { File.Dispose(); }
  }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
  public static class WindowsRuntimeExtensions
  {
    // Lets await take an async operation.
    public static TaskAwaiter<TResult> GetAwaiter<TResult>( this IAsyncOperation<TResult> operation ) { return operation.AsTask().GetAwaiter(); }

    // Reads the file behind the stream.
    public static Stream AsStreamForRead( this IRandomAccessStreamWithContentType stream ) { return ( (FileStreamWithContentType) stream ).File; }
  }
}
