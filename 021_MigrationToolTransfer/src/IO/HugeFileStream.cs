/*
 * Wraps another stream with 4 MiB buffers borrowed from the shared IOBufferManager pool. Reads
 * refill the read buffer from the source one block at a time and hand out slices of it. Writes
 * build up in the write buffer and reach the source through WriteRaw only when the buffer fills,
 * on Flush, or on Dispose. Seek, SetLength, ReadByte, WriteByte, ReadRaw and WriteRaw go straight
 * to the source and skip the buffers, so mixing them with buffered Read or Write leaves the two
 * out of step. Dispose returns the buffers to the pool and then disposes the source.
 */
using System;
using System.IO;

namespace MigrationTool.Transfer.IO
{
    internal class HugeFileStream : Stream
    {
        private Func<byte[], int, int, int> _read;
        private Action<byte[], int, int> _write;
        private IOBuffer readBuffer;
        private IOBuffer writeBuffer;
        private IOBufferManager bufferManager;

        public Stream SourceStream
        {
            get;
            set;
        }

        public override bool CanRead
        {
            get
            {
                return this.SourceStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return this.SourceStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return this.SourceStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return this.SourceStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                var position = this.SourceStream.Position;
                if (this.readBuffer == null) return position;
                //CanRead时，优先使用buffer中记录的已读取部分
                return position - (this.readBuffer.Length - this.readBuffer.Position);
            }
            set
            {
                // Moving the source invalidates both buffers, so they are emptied; bytes still
                // waiting in the write buffer are written out first.
                if (this.writeBuffer != null) this.Flush();
                this.SourceStream.Position = value;
                if (this.readBuffer != null) this.readBuffer.Clear();
                if (this.writeBuffer != null) this.writeBuffer.Clear();
            }
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (this.SourceStream == null) throw new IOException("BeginRead SourceStream");
            // Runs the buffered Read on a thread-pool thread through the delegate captured in the
            // constructor; EndRead returns that result or rethrows its exception.
            return _read.BeginInvoke(buffer, offset, count, callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            if (this.SourceStream == null) throw new IOException("EndRead SourceStream");
            return _read.EndInvoke(asyncResult);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (this.SourceStream == null) throw new IOException("BeginWrite SourceStream");
            // Runs the buffered Write asynchronously in the same way as BeginRead.
            return _write.BeginInvoke(buffer, offset, count, callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            if (this.SourceStream == null) throw new IOException("EndWrite SourceStream");
            _write.EndInvoke(asyncResult);
        }

        public override void Flush()
        {
            if (this.SourceStream == null) throw new IOException("Flush SourceStream");
            if (this.writeBuffer != null)
            {
                // Pushes only the filled part of the write buffer to the source, and then empties
                // it so the same bytes are not written twice.
                this.WriteRaw(this.writeBuffer.Bytes, 0, this.writeBuffer.Length);
                this.writeBuffer.Clear();
            }

            this.SourceStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (this.SourceStream == null) throw new IOException("Seek SourceStream"); 
            return this.SourceStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            if (this.SourceStream == null) throw new IOException("SetLength SourceStream");
            this.SourceStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                if (!this.CanRead) throw new IOException("Can not Read SourceStream");
                if (this.SourceStream == null) throw new IOException("Read SourceStream");

                // The read buffer is refilled only when every byte it holds has been handed out; a
                // refill returning 0 marks the end of the source.
                if (this.readBuffer.Length - this.readBuffer.Position <= 0)
                {
                    this.readBuffer.Clear();
                    this.readBuffer.Length = this.SourceStream.Read(this.readBuffer.Bytes, 0, IOBuffer.LENGTH);
                    if (this.readBuffer.Length == 0) return 0;
                }
                int length = 0;
                // A call never spans two refills: with 100 bytes left and a count of 4096 it
                // returns 100, and the next call refills. Callers must loop to get a full count.
                if (this.readBuffer.Length - this.readBuffer.Position < count)
                    length = this.readBuffer.Length - this.readBuffer.Position;
                else
                    length = count;
                this.readBuffer.CopyTo(buffer, offset, length);
                return length;
            }
            catch
            {
                throw;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.WriteBuffered(buffer, offset, count);
        }

        // Not virtual, so the leftover of a long write is not passed through a subclass's Write
        // (SecureStream's) a second time.
        private void WriteBuffered(byte[] buffer, int offset, int count)
        {
            if (!this.CanWrite) throw new IOException("Can not Write SourceStream");
            if (this.SourceStream == null) throw new IOException("Write SourceStream");

            if (count == 0) return;
            int length = 0;
            // Fills the buffer only up to its free space first. For example, with 1000 bytes free
            // and a count of 3000, 1000 bytes are copied, the now full buffer is flushed, and the
            // remaining 2000 bytes go into the emptied buffer.
            if (this.writeBuffer.AvailableCapacity < count) length = this.writeBuffer.AvailableCapacity;
            else length = count;
            this.writeBuffer.CopyFrom(buffer, offset, length);
            // A full buffer is written out at once, so the leftover copy below starts at offset 0.
            if (this.writeBuffer.Length == IOBuffer.LENGTH)
            {
                this.Flush();
                this.writeBuffer.Clear();
            }
            int rightLength = count - length;
            if (rightLength > 0)
                this.WriteBuffered(buffer, length + offset, rightLength);
        }

        public int ReadRaw(byte[] buffer, int offset, int count)
        {
            if (this.SourceStream == null) throw new IOException("ReadRaw SourceStream");
            return this.SourceStream.Read(buffer, offset, count);
        }

        public void WriteRaw(byte[] buffer, int offset, int count)
        {
            if (this.SourceStream == null) throw new IOException("WriteRaw SourceStream");
            this.SourceStream.Write(buffer, offset, count);
        }

        public override int ReadByte()
        {
            if (this.SourceStream == null) throw new IOException("ReadByte SourceStream");
            return this.SourceStream.ReadByte();
        }

        public override void WriteByte(byte value)
        {
            if (this.SourceStream == null) throw new IOException("WriteByte SourceStream");
            this.SourceStream.WriteByte(value);
        }

        public HugeFileStream(Stream source)
        {
            if (source == null) throw new ArgumentNullException("source");
            this.SourceStream = source;
            // Read and Write are captured as delegates here so that the Begin and End methods can
            // invoke them asynchronously.
            this._read = new Func<byte[], int, int, int>(Read);
            this._write = new Action<byte[], int, int>(Write);
            this.bufferManager = IOBufferManager.Instance;
            // A buffer is borrowed only for a direction the source supports; Acquire returns null
            // when the pool is exhausted, hence the null checks.
            if (this.CanWrite)
            {
                this.writeBuffer = this.bufferManager.Acquire();
                if (this.writeBuffer != null) this.writeBuffer.Clear();
            }
            if (this.CanRead)
            {
                this.readBuffer = this.bufferManager.Acquire();
                if (this.readBuffer != null) this.readBuffer.Clear();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.readBuffer != null)
                {
                    this.bufferManager.Release(this.readBuffer);
                    this.readBuffer = null;
                }

                if (this.writeBuffer != null)
                {
                    // The pending write data is flushed before the buffer goes back to the pool
                    // and before the source is disposed; a failed flush is ignored so cleanup
                    // still finishes.
                    try { this.Flush(); }
                    catch { }
                    this.bufferManager.Release(this.writeBuffer);
                    this.writeBuffer = null;
                }
                this.bufferManager = null;

                if (this.SourceStream != null)
                {
                    this.SourceStream.Dispose();
                    this.SourceStream = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
