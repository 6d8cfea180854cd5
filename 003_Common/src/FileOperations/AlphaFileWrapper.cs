/*
 * Opens an existing file read-only through the Alphaleonis filesystem library and hands out its
 * stream, which disposal closes.
 */
using System;
using System.IO;
using Common.Backup;

namespace Common.FileOperations
{
    public class AlphaFileWrapper : IDisposable
    {
        private readonly FileStream _alphaStream;

        public Stream AlphaStream { get { return _alphaStream; } }

        public AlphaFileWrapper(string name)
        {
            // FileShare.ReadWrite lets other handles keep reading and writing the file meanwhile.
            _alphaStream = Alphaleonis.Win32.Filesystem.File.Open(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public void Dispose()
        {
            if (_alphaStream != null)
            {
                _alphaStream.Close();
                _alphaStream.Dispose();
            }
        }
    }
}
