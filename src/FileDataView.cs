/*
 * FileData holds a file name and path, a caller-given stream factory, and an optional callback run
 * on disposal. FilePickerEventArgs carries a picked path, and UploadParam pairs a path with a
 * stream. After disposal, the name, path and stream accessors throw ObjectDisposedException.
 * DataArray goes through GetStream, so it throws too.
 */
using System;
using System.IO;

namespace FTPRush
{
    public class FileData : IDisposable
    {
        private string _fileName;
        private string _filePath;
        private bool _isDisposed;
        private readonly Action<bool> _dispose;
        private readonly Func<Stream> _streamGetter;

        /// <summary>
        /// This constructor leaves the stream factory null, so GetStream has nothing to call.
        /// </summary>
        public FileData() { }

        

        public FileData(string filePath, string fileName, Func<Stream> streamGetter, Action<bool> dispose = null)
        {
            _filePath = filePath;
            _fileName = fileName;
            _dispose = dispose;
            _streamGetter = streamGetter;
        }

        public byte[] DataArray
        {
            get
            {
                // Each access opens a fresh stream through the factory and disposes it afterwards;
                // the stream must report its Length.
                using (Stream stream = GetStream())
                {
                    // If the stream ends early, the remaining bytes stay zero.
                    byte[] data = new byte[stream.Length];
                    // Reads until the array is full or the stream ends. The length is cast to int,
                    // so files over about 2 GB cannot be held.
                    int read = 0, count;
                    while (read < data.Length && (count = stream.Read(data, read, data.Length - read)) > 0)
                        read += count;
                    return data;
                }
            }
        }

        public string FileName
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }

                return _fileName;
            }

            set
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }

                _fileName = value;
            }
        }

        public string FilePath
        {
            get
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }

                return _filePath;
            }

            set
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(null);
                }

                _filePath = value;
            }
        }

        public Stream GetStream()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(null);
            }

            // The factory is called again on every call, and the caller owns and must dispose the
            // returned stream.
            return _streamGetter();
             
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running once Dispose has already run.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // This guard makes the callback run at most once: with true from Dispose, with false
            // from the finalizer.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _dispose?.Invoke(disposing);
        }

        ~FileData()
        {
            Dispose(false);
        }
    }

    public class FilePickerEventArgs : EventArgs
    {
        public string FilePath { get; set; }

        public FilePickerEventArgs() { }

        public FilePickerEventArgs(string filePath) 
        {
            FilePath = filePath;
        }
    }

    

    public class UploadParam
    {
        public string filepath;
        public System.IO.Stream stream;
    }
}
