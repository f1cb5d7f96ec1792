/*
 * Writes a response to the client in three steps that Server calls in order: status line, header
 * block, then content. For content, a BackgroundWorker reads OutputStream in BlockSize blocks into
 * a DataQueue, while the calling thread dequeues the blocks, writes each to the network stream and
 * reports its size. A read error on the worker is carried back and rethrown as IOException once
 * writing stops, and a write error cancels the worker.
 */
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.IO;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MigrationTool.Transfer.HttpServer
{
    internal static class HttpResponseWriter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal static void WriteStatusLine(StreamWriter writer, HttpResponse response)
        {
            // For status 200 and version 1.1, the line starts "HTTP/1.1 200 " and ends with the
            // phrase that HttpReasonPhrase gives for the code.
            writer.WriteLine("HTTP/{0} {1} {2}", response.ProtocolVersion, response.StatusCode, HttpReasonPhrase.GetStatusDescription(response.StatusCode));
        }

        internal static void WriteHeaders(StreamWriter writer, HttpResponse response)
        {
            // Format "R" gives the RFC 1123 form in GMT that the Date header uses.
            writer.WriteLine("Date: {0}", DateTime.Now.ToUniversalTime().ToString("R"));
            writer.WriteLine("Server: MigrationTool");
            foreach (var key in response.Headers.AllKeys)
            {
                string value = response.Headers.Get(key);
                // Null or empty values are skipped; this is how ContentLength64 = -1 and KeepAlive
                // = false keep their headers out.
                if (!string.IsNullOrEmpty(value))
                    writer.WriteLine("{0}: {1}", key, value);
            }
            writer.WriteLine();
            // The flush puts the header bytes on the network before the content, which is written
            // through a separate BinaryWriter on the same stream.
            writer.Flush();
        }

        internal static void WriteContent(HttpResponse response)
        {
            if (response.OutputStream == null)
                throw new ArgumentException("The underlying stream of response is null.", "response");
            if (!response.OutputStream.CanRead)
                throw new ArgumentException("The underlying stream of response cannot be read.", "response");
            var blockSize = response.BlockSize;
            var dataQueue = new DataQueue(250);
            var readDataTask = new BackgroundWorker { WorkerSupportsCancellation = true};
            Exception readError = null;
            readDataTask.DoWork += (send, args) =>
            {
                var bw = (BackgroundWorker)send;
                try
                {
                    using (var fs = response.OutputStream)
                    {
                        var sw = new Stopwatch();
                        // length is the absolute stop position: with Position 100 and
                        // ContentLength64 200000 it is 200100, and with 64 KiB blocks the reads
                        // are 65536, 65536, 65536 and 3392 bytes.
                        var length = fs.Position + response.ContentLength64;
                        sw.Start();
                        while (length > fs.Position && !bw.CancellationPending)
                        {
                            // While the queue reports full, the reader waits 10 ms and checks
                            // again, so it never gets far ahead of the writer.
                            if (dataQueue.IsFill)
                            {
                                Thread.Sleep(10);
                                continue;
                            }
                            var dataLen = length - fs.Position;
                            var content = new byte[Math.Min(blockSize, dataLen)];
                            var read = fs.Read(content, 0, content.Length);
                            // A stream shorter than ContentLength64 ends the reading early, and
                            // the writer then sends only what was read.
                            if (read == 0)
                            {
                                break;
                            }
                            // Trims the last short read so that no unused trailing bytes of the
                            // block are sent.
                            if (read < content.Length)
                                Array.Resize(ref content, read);
                            dataQueue.Enqueue(content);
                        }
                        sw.Stop();
                        Logger.Trace("total reading time is:{0}", sw.ElapsedMilliseconds / 1000);
                    }
                }
                catch (Exception ex)
                {
                    // The error is saved for the calling thread; the rethrow ends the worker, and
                    // its finishing lets Write leave its loop.
                    readError = ex;
                    throw;
                }
            };
            readDataTask.RunWorkerAsync();
            Write(response, dataQueue, readDataTask);
            if (readError != null)
                throw new IOException("Reading the response content failed.", readError);
        }

        private static void Write(HttpResponse response, DataQueue queue, BackgroundWorker readDataTask)
        {
            Logger.Trace("Write: Begin...");
            var sw = new Stopwatch();
            // Disposing the BinaryWriter also closes the network stream when writing ends.
            using (var bw = new BinaryWriter(response.UnderlyingStream))
            {
                sw.Start();
                while (true)
                {
                    byte[] buffer;
                    // IsBusy is sampled before dequeuing. If it was already false, the worker had
                    // finished enqueuing, so an empty queue really means the end. Sampling it
                    // after the dequeue could miss a block enqueued between the two checks.
                    var readerBusy = readDataTask.IsBusy;
                    if (queue.TryDequeue(out buffer))
                    {
                        try
                        {
                            bw.Write(buffer, 0, buffer.Length);
                            bw.Flush();
                        }
                        catch (Exception)
                        {
                            // A failed network write stops the reader so it does not keep filling
                            // the queue, and the error then reaches Server.WriteResponse.
                            readDataTask.CancelAsync();
                            throw;
                        }
                        if (response.ContentTransferredChanged != null)
                            response.ContentTransferredChanged(buffer.Length);
                    }
                    else if (readerBusy)
                        Thread.Sleep(10);
                    else
                        break;
                }
                sw.Stop();
                Logger.Trace("total writing time is:{0}", sw.ElapsedMilliseconds / 1000);
            }
            Logger.Trace("Write: End...");
        }
    }
}
