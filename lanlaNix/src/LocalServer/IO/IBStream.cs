/*
 * Defines disposable stream contracts whose reads and writes take an explicit position instead of
 * a cursor, with BeginWrite and EndWrite members alongside Write. A partition stream adds a check
 * on whether it suits a given id and length.
 */
using System;

namespace lanlaNix.LocalServer.IO
{
    public interface IBStream : IDisposable
    {
        void SetLength(long value);
        int Read(long position, byte[] buffer, int offset, int count);
        void BeginWrite(long appID, int maxLen);
        void Write(long position, byte[] buffer, int offset, int count);
        void EndWrite();
        void Flush();
        long Length
        {
            get;
        }
    }

    public interface IPartitionStream : IBStream
    {
        bool Suitable(long id, int len);
    }
}
