/*
 * Packs a sender's small files into numbered packages and announces each package to the receiving
 * side through SendCmd. HandleCompressRequest stores request portions by PortionId and
 * acknowledges each one. Once every portion has arrived, it merges their file lists and calls
 * StartCompression, which writes raw file bytes back to back into a memory buffer or, failing
 * that, a file in a shared temp folder, recording each file's offset, length, write time and
 * SHA-256. When a package passes 200 MiB or 10000 entries, SetupCompressionPackage closes it,
 * registers it with the session and sends it; files that cannot be packed are listed in a separate
 * uncompressed profile. A thread-pool loop then waits for acknowledgements, which
 * HandleCompressionResponseAck records, and resends an unacknowledged profile after each timeout.
 * Cancel sets a flag that the packing loop, the sender and the monitor all check.
 */
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Servlets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.NativeAPI;
using System.Linq;

namespace MigrationTool.Transfer.Download
{
    /// <summary>
    /// One instance serves one session id: request portions, sent profiles and their ack flags are
    /// kept per instance, while the folder list is static and shared by all instances.
    /// </summary>
    public class OutGoingCompressionHelper
    {
        /// <summary>
        /// Current session ID
        /// </summary>
        public string SessionId { get; private set; }
        /// <summary>
        /// Current session context
        /// </summary>
        private CoreContext mCurrentContext;
        /// <summary>
        /// Whether send failed
        /// </summary>
        private bool mAbort;
        /// <summary>
        /// Directories available for compression
        /// </summary>
		private static List<string> AvailableFolderList { get; set; } = new List<string>();

        /// <summary>
        /// Signalled by HandleCompressionResponseAck after each recorded ack. Being auto-reset,
        /// each Set releases one wait in the monitor loop, and a Set made while no wait is pending
        /// stays signalled until the next wait.
        /// </summary>
        public AutoResetEvent CompressionProfileAckEvent { get; private set; }
        /// <summary>
        /// Keyed by the PortionId assigned in SendCompressionProfile. An entry is added with ACK
        /// false when a profile is sent and set to true when the receiver acknowledges it; the
        /// monitor ends once no entry is false.
        /// </summary>
        public Dictionary<int, CompressionProfileAck> CompressionProfileAckDic { get; private set; }

        /// <summary>
        /// Request portions keyed by PortionId. A repeated PortionId is ignored, so the first copy
        /// of each portion is the one kept.
        /// </summary>
        public Dictionary<int, CompressionRequest> CompressionRequestDic { get; private set; }

        /// <summary>
        /// Outgoing channel taking a transfer command code and a JSON payload. When it is unset,
        /// acks and profiles are not sent, because every call uses a null-conditional invoke.
        /// </summary>
        public Action<int,string> SendCmd { get; set; }

        public OutGoingCompressionHelper(CoreContext mCurrentContext,string sessionId)
        {
            this.mCurrentContext = mCurrentContext;
            this.mAbort = false;
            this.SessionId = sessionId;
            //接收完包的通知
            this.CompressionProfileAckEvent = new AutoResetEvent(false);
            //已接完的包
            this.CompressionProfileAckDic = new Dictionary<int, CompressionProfileAck>();

            this.CompressionRequestDic = new Dictionary<int, CompressionRequest>();
            // The list is static, so only the first instance created in the process fills it. If
            // the ProgramData path is empty, the list stays empty and the next instance tries
            // again.
            if (AvailableFolderList.Count == 0)
            {
                //init compression dir
                var rootPath = KnownFolders.GetProgramData();
                if (!string.IsNullOrEmpty(rootPath))
                {
                    // This is the only disk location for packages. PeekAvailCompressionFolder
                    // matches its first three characters, such as "C:\", against a drive root.
                    AvailableFolderList.Add(Path.Combine(rootPath, @"Evritra\MigrationAssistant\temp"));
                }
            }

        }
        /// <summary>
        /// Cancel sending
        /// </summary>
        public void Cancel()
        {
            // Only sets the flag. Work in progress finishes its current file or send, and later
            // steps check the flag and stop.
            mAbort = true;
        }
        /// <summary>
        /// Initializing directories available for compression and clearing compressed files in them
        /// </summary>
        private void InitCompressionStoreFolders()
        {
            // Package files left from an earlier run are removed here before new packages are
            // written: each folder is cleared if it exists and created otherwise.
            AvailableFolderList.ForEach(compressionPath =>
            {
                //create the dir if missing , clear the dir if is not empty
                if (CoreLongPathHelper.Instance.DirectoryExists(compressionPath))
                {
                    CoreLongPathHelper.Instance.ClearDirectory(compressionPath);
                }
                else
                {
                    CoreLongPathHelper.Instance.CreateTheDirectory(compressionPath);
                }
                //protect this path
                try
                {
                    // A failure to protect the folder is logged and not rethrown, so packing
                    // continues with an unprotected folder.
                    KnownFolders.ProtectFolderWithOption(compressionPath, false);
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error("Protect directory {0} failed: {1}", compressionPath, ex.Message);
                }
            });
        }

        /// <summary>
        /// Clean up the directory available for compression and the memory cache assigned for compression package 
        /// </summary>
        public static void Clean()
        {
            // Memory buffers are reset first and unconditionally; the folder clearing below is
            // skipped when no drive information is available.
            MemoryStreamBufferHelper.Instance.Reset();
            var driverInfoList = SpaceChecker.Instance.GetCurrDrivesInfo();
            if (driverInfoList == null || driverInfoList.Count() == 0)
            {
                return;
            }

            // Folders that do not exist are left alone; unlike InitCompressionStoreFolders,
            // nothing is created here.
            AvailableFolderList.ForEach(compressionPath => {
                //clear the cache if the directory exist
                if (CoreLongPathHelper.Instance.DirectoryExists(compressionPath))
                {
                    CoreLongPathHelper.Instance.ClearDirectory(compressionPath);
                }
            });

        }

        /// <summary>
        /// Poll the disk containing the directories for compression and return a directory available for compression
        /// </summary>
        /// <param name="CompressionFolders">Directories for compression</param>
        /// <param name="limitSize">Disk size limit</param>
        /// <returns>Fetched directory or null</returns>
        private String PeekAvailCompressionFolder(List<string> CompressionFolders, long limitSize)
        {
            // Drives are tried in the order the space checker returns them. The first listed
            // folder on the first drive with more free space than limitSize wins.
            var rootDirveInfoList = SpaceChecker.Instance.GetCurrDrivesInfo();
            foreach (var rootDirveInfo in rootDirveInfoList)
            {
                // The comparison is strict, so a drive with exactly limitSize bytes free is
                // skipped.
                if (rootDirveInfo.TotalFreeSize > limitSize)
                {
                    foreach (var compressionPath in CompressionFolders)
                    {
                        // Expects a path that starts with a drive root. For "C:\ProgramData\..."
                        // this yields "C:\", which is compared with the drive's letter field,
                        // ignoring case.
                        var rootDrive = compressionPath.Substring(0, 3);
                        if(rootDrive.Equals(rootDirveInfo.DriverLetter, StringComparison.OrdinalIgnoreCase))
                        {
                            return compressionPath;
                        }
                    }
                }
            }

            // Null tells CreateCompressionStreamProfile that no folder has enough room, so no disk
            // stream is created either.
            return null;
        }

        /// <summary>
        /// Create a new compression stream
        /// </summary>
        /// <returns>Compression stream</returns>
        private CompressionStreamProfile CreateCompressionStreamProfile()
        {
            // A 32-character hex GUID without dashes names the memory buffer or, in the disk case,
            // the file inside the chosen folder.
            var tarPkgName = Guid.NewGuid().ToString("N");
            CompressionStreamProfile compressionStreamProfile = new CompressionStreamProfile();

            // Memory is preferred. The disk fallback is used only when the buffer helper returns
            // null.
            var memoryStream = MemoryStreamBufferHelper.Instance.CreateMemoryBuffer(tarPkgName);
            if (memoryStream != null)
            {
                compressionStreamProfile.ContentStream = memoryStream;
                compressionStreamProfile.IsMemory = true;
                compressionStreamProfile.FullName = tarPkgName;
            }
            else
            {
                //In the absence of memory, find a directory with available disk in AvailableFolderList and generate a file stream
                try
                {
                    // 1024 * 1024 * 500 = 524,288,000 bytes, so a disk file is created only on a
                    // drive with more than 500 MiB free.
                    var compressionPath = PeekAvailCompressionFolder(AvailableFolderList, (1024 * 1024 * 500));
                    if (!string.IsNullOrEmpty(compressionPath))
                    {
                        var path = Path.Combine(compressionPath, tarPkgName);
                        compressionStreamProfile.ContentStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                        compressionStreamProfile.IsMemory = false;
                        compressionStreamProfile.FullName = path;
                    }
                    else
                    {
                        // A null result tells StartCompression that neither memory nor disk is
                        // available. From then on it sends every later file to the uncompressed
                        // list.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    // Failures while opening the file are logged and also end in a null stream
                    // profile instead of an exception.
                    LogHelper.LogError("An error ocurr when create compression profile: {0}", ex.Message);
                    return null;
                }

            }

            return compressionStreamProfile;
        }

        /// <summary>
        /// Handling compression request A method that receives compression requests from outside
        /// </summary>
        /// <param name="param">Compression request</param>
        public void HandleCompressRequest(string param)
        {
            // Empty input is logged and dropped without sending any ack.
            if (string.IsNullOrEmpty(param))
            {
                LogHelper.Logger.Error("Handle compression request failed: param empty");
                return;
            }
            // A null deserialization result also ends here without an ack; the log records only
            // the payload length.
            var request = JsonHelper.FromJson<CompressionRequest>(param);
            if (request == null)
            {
                LogHelper.Logger.Error("deserialize compression request failed: {0}", param.Length);
                return;
            }

            //reply the ack
            CompressionRequest ackRequest = new CompressionRequest()
            {
                PortionId = request.PortionId,
                SessionId = request.SessionId, 
            };
            // The ack echoes only PortionId and SessionId and is sent before any validation, so
            // expired or mismatched portions are acknowledged too.
            SendCmd?.Invoke((int)DMigration.NamedPipeProtocol.TransferCmd.CompressFileRequestACK, JsonHelper.ToJson(ackRequest));

            // A portion for a session that the outgoing session helper no longer knows is dropped
            // after its ack has been sent.
            var coreSession = mCurrentContext.OutGoingSessionHelper.GetSession(ackRequest.SessionId);
            if (coreSession == null)
            {
                LogHelper.Logger.Debug("expired compression request: request.SessionId={0}，request.PortionId= {1} ", request.SessionId, request.PortionId);
                return;
            }
            //check the session is correct
            if (SessionId != request.SessionId)
            {
                // Requests for another session are logged and discarded, so this instance's
                // portion dictionary holds only its own session.
                LogHelper.Logger.Debug("session code not match in compression request: request.SessionId={0}，request.PortionId= {1} ", request.SessionId, request.PortionId);
                return;
            }

            //exist
            if (CompressionRequestDic.ContainsKey(request.PortionId))
            {
                // Duplicates return before the completeness check, so a repeated portion can never
                // start a second packing run.
                return;
            }
            //save the package
            CompressionRequestDic[request.PortionId] = request;


            //All packages are processed
            if (CompressionRequestDic.Keys.Count == request.PortionCount)
            {
                //Get a complete list of files
                var totalList = new List<string>();
                // Reached when the number of distinct stored portions equals the PortionCount of
                // the portion just received. With PortionCount 3 and portions arriving as 0, 2, 1,
                // packing starts on the third. Files are merged in dictionary enumeration order,
                // not sorted by PortionId. Packing runs on the caller's thread; only the monitor
                // runs on the thread pool.
                foreach (var item in CompressionRequestDic.Values)
                {
                    totalList.AddRange(item.SmallFileList);
                }

                //Start compression
                var compressionProfileList = StartCompression(coreSession, totalList);
                //Surveillance compression
                StartCompressionProfilesMonitor(compressionProfileList);
            }

        }

        /// <summary>
        /// Implement compression
        /// </summary>
        /// <param name="coreSession">Current session</param>
        /// <param name="smallFileList">Compressed file list</param>
        /// <returns>Compressed file data list</returns>
        private List<CompressionProfile> StartCompression(CoreSession coreSession, List<string> smallFileList)
        {
            // Profiles are added here in send order, packed and uncompressed alike. tarFileLen
            // counts the bytes written to the current package and is the next file's offset. idx
            // is the next PortionId and is shared by both kinds of profile.
            var compressionProfileList = new List<CompressionProfile>();

            //Compressed file length
            long tarFileLen = 0L;
            //Index of sent package

            int idx = 0;
            //reset memory stream
            MemoryStreamBufferHelper.Instance.Reset();

            //Initializing directories available for compression
            InitCompressionStoreFolders();
            //Need to compress the data stream
            CompressionStreamProfile streamProfile = CreateCompressionStreamProfile();
            //Compress data
            CompressionProfile compressionProfile = new CompressionProfile()
            {
                SessionId = this.SessionId,
            };

            // Passing true creates the umCompressionItem list, which a default profile lacks.
            // Files that are not packed are collected here by path only.
            CompressionProfile umCompressionProfile = new CompressionProfile(true)
            {
                SessionId = this.SessionId,
            };

            // Each path is recorded either as a packed entry or in the uncompressed list. A cancel
            // stops the loop and leaves later paths unrecorded.
            foreach (var path in smallFileList)
            {
                //Cancel is true, failed, terminated
                if (mAbort)
                {
                    break;
                }

                // A null stream profile means no memory or disk space was found, either at the
                // start or after a package was closed, so the file is only listed for the
                // receiver.
                if (streamProfile == null)
                {
                    umCompressionProfile.umCompressionItem.Add(path);
                    // A batch is sent once it holds 10001 paths. It goes out with a PortionCount
                    // of 0 and is replaced by a fresh uncompressed profile.
                    if (umCompressionProfile.umCompressionItem.Count > 10000)
                    {
                        compressionProfileList.Add(umCompressionProfile);
                        SendCompressionProfile(umCompressionProfile, ref idx);
                        umCompressionProfile = new CompressionProfile(true)
                        {
                            SessionId = this.SessionId,
                        };
                        LogHelper.LogInfo("Compression Profile Create -- UnCompress: SessionId:{0},fileCount:{1}", umCompressionProfile.SessionId, umCompressionProfile.umCompressionItem.Count);

                    }
                }
                else
                {
                    WIN32_FIND_DATA findData;
                    // A file that cannot be found is still listed, with Length -1, ModifyTime 0
                    // and no hash, at the current offset. No bytes are written for it, so the next
                    // file gets the same offset.
                    if (!CoreLongPathHelper.FindFile(path, out findData))
                    {
                        //File reading failed
                        var item = new CompressionItem()
                        {
                            Length = -1L,
                            Offset = tarFileLen,
                            Path = path,
                            ModifyTime = 0L,
                            ContentHash = null
                        };
                        compressionProfile.CompressionItems.Add(item);
                    }
                    else
                    {
                        // The FILETIME high and low halves are joined into one 64-bit value, both
                        // for the UTC write time and for the size reported by the find call.
                        var fileInfo = new CoreFileInfo(path, null, null)
                        {
                            LastWriteTime = (DateTime.FromFileTimeUtc(CoreLongPathHelper.MakeLong(findData.ftLastWriteTime.dwHighDateTime, findData.ftLastWriteTime.dwLowDateTime))),
                            Length = CoreLongPathHelper.MakeLong(findData.nFileSizeHigh, findData.nFileSizeLow)
                        };

                        // An empty file gets an entry with Length 0 and no hash and adds nothing
                        // to the stream, so the offset does not move.
                        if (fileInfo.Length == 0)
                        {
                            var item = new CompressionItem()
                            {
                                Length = 0L,
                                Offset = tarFileLen,
                                Path = fileInfo.FullName,
                                ModifyTime = fileInfo.LastWriteTime.Ticks,
                                ContentHash = null
                            };
                            compressionProfile.CompressionItems.Add(item);
                        }
                        else
                        {
                            try
                            {
                                using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    // The whole file is read into one buffer sized from the opened
                                    // stream. The loop repeats partial reads until the buffer is
                                    // full or Read returns 0.
                                    byte[] fileBuf = new byte[fileStream.Length];
                                    int readTotal = 0, readCount;
                                    while (readTotal < fileBuf.Length && (readCount = fileStream.Read(fileBuf, readTotal, fileBuf.Length - readTotal)) > 0) readTotal += readCount;
                                    // A file that shrank while being read throws here, so it goes
                                    // to the uncompressed list instead of leaving a short entry.
                                    if (readTotal < fileBuf.Length) throw new IOException("Incomplete read: " + fileInfo.FullName);
                                    // Bytes are appended raw, with no header or separator, so the
                                    // receiver needs each entry's Offset and Length to cut the
                                    // package apart.
                                    streamProfile.ContentStream.Write(fileBuf, 0, (int)fileStream.Length);
                                    //Pack information
                                    var item = new CompressionItem()
                                    {
                                        Length = fileStream.Length,
                                        Offset = tarFileLen,
                                        Path = fileInfo.FullName,
                                        ModifyTime = fileInfo.LastWriteTime.Ticks,
                                        ContentHash = SHA256Helper.GetSHA256HexString(fileBuf)
                                    };
                                    //Compressed file length
                                    compressionProfile.CompressionItems.Add(item);
                                    // Offsets are the running total before each file: files of 10
                                    // and 20 bytes get offsets 0 and 10 and leave tarFileLen at
                                    // 30.
                                    tarFileLen += fileStream.Length;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while opening, reading or writing the file moves its
                                // path to the uncompressed list, without adding a packed entry or
                                // advancing the offset.
                                LogHelper.LogError("An error occur when make compression file: {0}", ex.Message);
                                umCompressionProfile.umCompressionItem.Add(path);
                            }

                        }
                    }


                    //Conditions for creating a new compressed package profile: file length is greater than 200m or the number of files is greater than 10000
                    if (tarFileLen > (1024 * 1024 * 200) || compressionProfile.CompressionItems.Count > 10000)
                    {
                        // The limits are checked after a file is added. A package can therefore
                        // exceed 209,715,200 bytes (200 MiB) by up to one file, and it closes once
                        // it holds 10001 entries.
                        SetupCompressionPackage(ref streamProfile, ref compressionProfile, ref tarFileLen, ref idx, compressionProfileList, coreSession);
                    }
                }
            }

            //The final packet is not empty to be compressed
            if (compressionProfile.CompressionItems.Count > 0)
            {
                //Determine whether there are uncompressed files. If not, set the SetupCompressionPackage last misid to true.
                bool setLastIdx = umCompressionProfile.umCompressionItem.Count == 0;
                // The last package is flagged as final only when no uncompressed files follow;
                // otherwise the uncompressed profile sent below carries that flag. Passing false
                // leaves no new stream open afterwards.
                SetupCompressionPackage(ref streamProfile, ref compressionProfile, ref tarFileLen, ref idx, compressionProfileList, coreSession, setLastIdx
                    , false);
            }
            else if (streamProfile != null && !streamProfile.IsMemory)
            {
                // When the final package is empty but a disk file was opened for it, that file is
                // closed here; a memory buffer is left as it is.
                streamProfile.ContentStream.Close();
            }

            //Uncompressed package sent separately
            if (umCompressionProfile.umCompressionItem.Count > 0)
            {
                compressionProfileList.Add(umCompressionProfile);
                // Sent with its own index as PortionCount, which marks it as the final profile of
                // the run.
                SendCompressionProfile(umCompressionProfile, ref idx, idx);
                LogHelper.LogInfo("Compression Profile Create -- UnCompress: SessionId:{0},fileCount:{1}", umCompressionProfile.SessionId, umCompressionProfile.umCompressionItem.Count);
            }

            return compressionProfileList;
        }

        /// <summary>
        /// Build a compression package
        /// </summary>
        /// <param name="streamProfile">Compression stream</param>
        /// <param name="compressionProfile">Compression data</param>
        /// <param name="tarFileLen">Compressed file length</param>
        /// <param name="idx">Compression package index</param>
        /// <param name="compressionProfileList">Compression Data List</param>
        /// <param name="coreSession">Current session</param>
		/// <param name="setLastIdx">The compression package packaged this time is the last packet</param>
        private void SetupCompressionPackage(ref CompressionStreamProfile streamProfile, ref CompressionProfile compressionProfile, ref long tarFileLen, ref int idx, List<CompressionProfile> compressionProfileList, CoreSession coreSession,bool setLastIdx=false, bool createNewProfile = true)
        {
            // Without a stream there is no package to close, and the ref arguments stay unchanged.
            if(streamProfile==null)
            {
                return;
            }
            //Compress the file size available for transmission (profile file data stream description & data stream)
            var fileInfo = new CoreFileInfo(streamProfile.FullName, null, streamProfile.FullName)
            {
                ShareType = CoreShareType.Send,
                FileType = CoreFileType.File,
                Length = tarFileLen,
                CompressionStrategy = streamProfile.IsMemory ? CompressionStrategy.Memory : CompressionStrategy.Disk   // compression strategy
            };

            //Close compressed data stream
            if (!streamProfile.IsMemory)
            {
                // Only disk files are closed; memory buffers stay open.
                streamProfile.ContentStream.Close();
            }

            //compression data
            compressionProfile.Length = tarFileLen;
            // Path is the buffer name or the full disk path, the same name given to the session
            // entry. LastWriteTime is fixed at 0 for packages.
            compressionProfile.Path = streamProfile.FullName;
            compressionProfile.LastWriteTime = 0L;
            compressionProfile.SessionId = this.SessionId;

            // The profile is added before SendCompressionProfile assigns its PortionId. The list
            // holds the same object, so it sees the id afterwards.
            compressionProfileList.Add(compressionProfile);
            //Compressed file information
            coreSession.AddCompressionItem(fileInfo);

            //Compressed package profile send
            SendCompressionProfile(compressionProfile, ref idx, setLastIdx ? idx : 0);
            // When setLastIdx is true, the current idx is passed as PortionCount, so this
            // package's count equals its own index; otherwise 0 is sent.
            LogHelper.LogInfo("Compression Profile Create: SessionId:{0},path:{1},length:{2},fileCount:{3},memory:{4}", compressionProfile.SessionId, compressionProfile.Path, compressionProfile.Length, compressionProfile.CompressionItems.Count, streamProfile.IsMemory);
            //Transfer Reset
            tarFileLen = 0L;
            //Add a new compressed stream
            if (createNewProfile)
            {
                // The new stream can be null if memory and disk are exhausted, which sends the
                // remaining files to the uncompressed list in StartCompression.
                streamProfile = CreateCompressionStreamProfile();
                compressionProfile = new CompressionProfile()
                {
                    SessionId = this.SessionId,
                };
            }
            else
            {
                // Both refs are nulled because the caller passes false only for the final package
                // and reads neither of them afterwards.
                streamProfile = null;
                compressionProfile = null;
            }
        }

        /// <summary>
        /// Compress file profile sent
        /// </summary>
        /// <param name="profile">Compression package information</param>
        /// <param name="idx">Compression package index</param>
        private void SendCompressionProfile(CompressionProfile profile, ref int idx,int count=0)
        {
            // On cancel the profile is not numbered, registered for an ack or sent, and idx does
            // not advance.
            if (mAbort)
            {
                return;
            }
            // PortionIds run 0, 1, 2 and so on across packed and uncompressed profiles, in send
            // order.
            profile.PortionId = idx;
            // PortionCount is 0 on every profile except the final one, which gets its own index;
            // three profiles carry 0, 0 and 2.
            profile.PortionCount = count;
            //Initial reception flag
            CompressionProfileAckDic[idx] = new CompressionProfileAck() { CompressionProfile = profile };
            // The ack entry is registered before sending, so an ack arriving right after the send
            // finds its entry.
            SendCmd?.Invoke((int)DMigration.NamedPipeProtocol.TransferCmd.CompressFileResponse, JsonHelper.ToJson(profile));
            // idx is passed by ref so the caller's counter advances; this is how StartCompression
            // and SetupCompressionPackage share one numbering.
            idx++;
        }
        /// <summary>
        /// New thread to watch the compression package
        /// </summary>
        /// <param name="compressionProfileList"> Compression package list </param>
        private void StartCompressionProfilesMonitor(List<CompressionProfile> compressionProfileList)
        {
            if (compressionProfileList == null)
            {
                return;
            }

            // The loop runs on a pool thread, so the request handler returns right after packing.
            System.Threading.ThreadPool.QueueUserWorkItem(state =>
            {
                //Number of timeout attempts
                int maxRetryCount = 0;
                // Exits when every registered profile is acknowledged, on cancel, or after 10
                // timed-out waits in total; acks never reset the retry count.
                for (; ; )
                {
                    if (mAbort)
                    {
                        return;
                    }
                    //A list of unrecognized responses
                    List<CompressionProfile> overTimeProfileList = new List<CompressionProfile>();
                    // 1000 * 120 ms is a two-minute wait. True means an ack signalled the event;
                    // false means the wait timed out.
                    var result = CompressionProfileAckEvent.WaitOne(1000*120);
                    if (mAbort)
                    {
                        return;
                    }
                    //Retry Compression Index
                    overTimeProfileList.Clear();
                    // Stops at the first unacknowledged entry in enumeration order, so at most one
                    // profile is resent per timeout.
                    foreach (var kvp in CompressionProfileAckDic)
                    {
                        LogHelper.LogDebug(LogHelper.Logger, "{0}-{1}", kvp.Key, kvp.Value.ACK);
                        if (kvp.Value.ACK == false)
                        {
                            overTimeProfileList.Add(kvp.Value.CompressionProfile);
                            break;
                        }
                    }

                    //quit
                    if (overTimeProfileList.Count == 0) { break; }

                    //Whether timeout needs to be resend
                    if (!result)
                    {
                        //Resend
                        try
                        {
                            // Resending happens only after a timeout. If an ack ended the wait,
                            // unacknowledged profiles are just rechecked on the next round.
                            overTimeProfileList.ForEach(profile =>
                            {
                                if (mAbort)
                                {
                                    return;
                                }
                                SendCmd?.Invoke((int)DMigration.NamedPipeProtocol.TransferCmd.CompressFileResponse, JsonHelper.ToJson(profile));
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError("An error occur when resend compression profile: {0}", ex.Message);
                        }
                        maxRetryCount++;
                        // After the tenth timeout the loop gives up and leaves any remaining
                        // profiles unacknowledged; with two-minute waits this takes about 20
                        // minutes without acks.
                        if (maxRetryCount >= 10)
                        {
                            break;
                        }
                    }

                }
            });
        }

        /// <summary>
        /// Handling compression package response
        /// </summary>
        /// <param name="param">Compression package information</param>
        public void HandleCompressionResponseAck(string param)
        {
            // A payload that fails to deserialize is ignored without logging.
            var compressionProfile = JsonHelper.FromJson<CompressionProfile>(param);
            if (compressionProfile == null)
            {
                return;
            }
            //Check the session is correct
            if (SessionId != compressionProfile.SessionId)
            {
                return;
            }

            // Acks for PortionIds this instance never sent are dropped. A repeated ack sets the
            // flag again and signals the event again.
            if (!CompressionProfileAckDic.ContainsKey(compressionProfile.PortionId))
            {
                return;
            }
            // Modify the reception flag
            CompressionProfileAckDic[compressionProfile.PortionId].ACK = true;
            //Notification
            CompressionProfileAckEvent.Set();
        }

    }
}
