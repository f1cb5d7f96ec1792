/*
 * Converts between pipe protocol message contents and CoreFileInfo/CoreDirectoryInfo trees. For
 * incoming items, GetSaveDirectory picks a local destination. ToCoreDirectoryInfo and
 * ChildrenToItemCoreInfo then call each other recursively to build the node tree, and every local
 * path passes through CombineWithinDirectory, which rejects names that resolve outside their
 * parent. For outgoing folders, SendInSmallFragement flattens the tree depth first into
 * ItemContent groups of at most GROUP_SIZE. ToItemContentTree rebuilds that flat list into a
 * nested tree keyed by path. Item nodes that fail to build are logged and skipped rather than
 * stopping the whole conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using System.Diagnostics;

using NamedPipeProtocol = DMigration.NamedPipeProtocol;

using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Helper;

namespace MigrationTool.Transfer.Core
{
    static class CoreItemManager
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        static readonly Configuration Config = ConfigurationManager.CurrentConfiguration;

        /// <summary>
        /// Each fragment holds at most this many flat items. A tree of 25000 items, counting the
        /// folder itself, goes out as two full fragments and a final one with 5000. Exactly 20000
        /// items gives two full fragments and an empty final one.
        /// </summary>
        internal const int GROUP_SIZE = 10000;   //store in fragment

        internal static CoreFileInfo ToCoreFileInfo(this FilesMessageContent content, CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // The file's category selects a mapped save folder. Files never pass source or
            // destination paths, so the MYCOMPUTER category falls back to the default save path.
            string saveDirectory = GetSaveDirectory(content.Category);
            // For "app" items, the display name is kept and the real extension is taken from the
            // raw name. For example, Name "Notes" with RawFileName "x.apk" becomes "Notes.apk".
            // All other types use the raw name unchanged.
            string fileName = content.FileType == "app" ? content.Name + Path.GetExtension(content.RawFileName) : content.RawFileName;
            // This throws InvalidDataException if the name climbs out of the save folder, and the
            // exception is not caught here. The parent given is a new, standalone directory object
            // for the save folder, not a node of any existing tree.
            var file = new CoreFileInfo(CombineWithinDirectory(saveDirectory, fileName),
                                        new CoreDirectoryInfo(saveDirectory), content.ID)
            {
                Context = context,
                SpecialFileID = content.FileID,
                Length = content.Size,
                FileType = ToCoreFileType(content.FileType),
                RemoteLocalPath = content.Path,
                LastWriteTime = content.LastWriteTimeUtc,
                Category = content.Category
            };

            return file;
        }

        public static CoreDirectoryInfo ToCoreDirectoryInfo(this FolderMessageContent content, CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            // An explicit DestPath in the message takes priority. The chosen folder is written
            // back into the message, so later readers of the same content see the resolved
            // destination.
            string saveDirectory = GetSaveDirectory(content.Category, content.Collection.Path, content.Collection.DestPath);
            content.Collection.DestPath = saveDirectory;

            var result = new CoreDirectoryInfo(saveDirectory, content.ID, true)
            {
                Context = context,
                Category = content.Category,
                Checked = true,
                RemoteLocalPath = content.Collection.Items.Path,
            };
            // A missing timestamp becomes default(DateTime), which is DateTime.MinValue.
            result.LastWriteTime = content.Collection.Items.LastWriteTime ?? new DateTime();
            CoreDirectoryInfo parent = result;
            CoreFileType type = ToCoreFileType(content.Collection.Type);

            var Children = content.Collection.Items.Children;
            var isBackupMode = false;
            if (Children != null)
            {
                ChildrenToItemCoreInfo(context, parent, Children, parent, type);
                // Backup mode is recognised only by the runtime type of the first child. A folder
                // with no children is therefore always treated as a normal transfer.
                isBackupMode = Children.FirstOrDefault() is ItemContentForBackup;
            }
            // In backup mode, file statuses were already copied from the backup items, so
            // resetting the whole tree to Pending would overwrite them. Otherwise every node
            // starts as Pending.
            if (isBackupMode == false)
            {
                result.UpdateNodeStatusWithoutNotify(CoreItemStatus.Pending, true);
            }
            return result;
        }

        public static CoreDirectoryInfo ToCoreDirectoryInfo(this ItemContent content,
            CoreContext context, CoreDirectoryInfo parent, CoreDirectoryInfo root, CoreFileType type)
        {
            CoreDirectoryInfo dir = null;
            // Any failure here, including a child name that escapes the parent folder, is logged
            // and swallowed. Null is returned, because dir is assigned only after the initializer
            // completes, and the caller then leaves this subtree out.
            try
            {
                dir = new CoreDirectoryInfo(CombineWithinDirectory(parent.FullName, content.Name), content.Path)
                {
                    Parent = parent,
                    Root = root,
                    Checked = true,
                    RemoteLocalPath = content.Path
                };
                dir.LastWriteTime = content.LastWriteTime ?? new DateTime();
            }
            catch (Exception e)
            {
                Logger.Error("ignore directory:{0}, {1}", content.Path, e.Message);
                return dir;
            }
            if (content.Children != null)
            {
                ChildrenToItemCoreInfo(context, dir, content.Children, root, type);
            }
            return dir;
        }

        /// <summary>
        /// Builds one level of children under parent and recurses into subfolders through
        /// ToCoreDirectoryInfo. The same root and file type are passed unchanged to every level.
        /// </summary>
        public static void ChildrenToItemCoreInfo(CoreContext context, CoreDirectoryInfo parent,
            IEnumerable<ItemContent> Children, CoreDirectoryInfo root, CoreFileType type)
        {
            // Checked once, from the first child, for this level. Children is enumerated twice:
            // once here and again by the loop.
            bool bIsBackupMode = Children.FirstOrDefault() is ItemContentForBackup;
            foreach (var item in Children)
            {
                CoreItemInfo info = null;
                if (item.IsCollection)
                {
                    info = item.ToCoreDirectoryInfo(context, parent, root, type);
                }
                else   //file
                {
                    // A file whose name escapes the folder, or that fails to build for another
                    // reason, is logged and dropped. Its siblings are still processed.
                    try
                    {
                        var file = new CoreFileInfo(CombineWithinDirectory(parent.FullName, item.Name),
                                                            parent, item.Path)
                        {
                            Context = context,
                            Parent = parent,
                            Root = root,
                            FileType = type,
                            RemoteLocalPath = item.Path,
                        };
                        file.LastWriteTime = item.LastWriteTime ?? new DateTime();
                        file.Length = item.Length;
                        file.Checked = true;
                        info = file;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("ignore file: {0}", item.Path);
                        Logger.Debug(e);
                    }
                }
                // Null marks a skipped item, so failed folders and files never reach addChild.
                if (info != null)
                {
                    parent.addChild(info);
                    if (bIsBackupMode)
                    {
                        if (item is ItemContentForBackup backupItem)
                        {
                            info.TransferError = backupItem.TransferError;
                            info.TransferErrorStr = backupItem.TransferErrorStr;
                            // In backup mode only files receive a saved status here. Folders
                            // receive the error values but keep whatever status their construction
                            // gave them.
                            if (!item.IsCollection)
                            {
                                info.UpdateNodeStatusWithoutNotify(backupItem.Status);
                            }
                        }
                    }
                }
            }
        }

        internal static FilesMessageContent ToFilesMessageContent(this CoreFileInfo file,
            string sessionID, string senderName)
        {
            CoreLongPathFileInfo fi = file.FileInfo;
            // Only the name, ID, path, size, timestamp, category and session fields come from the
            // file. The other fields are fixed values that are the same for every file.
            return new FilesMessageContent
            {
                IsAutoOpen = false,
                FileName = "dumy",
                FileID = file.FullName,
                Path = file.FullName,
                Size = file.Length,
                HasItem = true,
                HasThumb = false,
                Name = file.Name,
                RawFileName = file.Name,
                Extension = file.Name,
                ID = file.ID,
                ItemType = NamedPipeProtocol.CoreItemType.FILE,
                Subtype = "thumbnail",
                Url = "http: //dumy",
                Version = "",
                FileType = "file",
                SessionID = sessionID,
                Sender = senderName,
                LastWriteTimeUtc = file.LastWriteTime,
                ReceiveDate = DateTime.Now,
                SentTimeUtc = DateTime.Now,
                Category = file.Category
            };
        }

        /// <summary>
        /// Packet item into GROUP_SIZE pieces
        /// </summary>
        internal static void SendInSmallFragement(this CoreDirectoryInfo directory, string sessionID, Action<List<FolderMessageContent>> Send)
        {
            // Fragments are numbered from 1 in the order they are sent. The final message
            // therefore carries the total count; in the 25000-item example it is 3.
            int fragmentCount = 1;
            List<ItemContent> curItemGroup = new List<ItemContent>();

            // curItemGroup is passed by ref so that the walker can swap in a fresh list after each
            // full fragment. Whatever remains afterwards, possibly nothing, goes in the closing
            // message below.
            MakeFragmentAndSend(directory, ref curItemGroup,
                (item) =>
                {
                    // Every intermediate fragment repeats the folder's full Collection metadata
                    // and has FragmentEnd false. The receiver joins fragments by directory.ID.
                    Send(new List<FolderMessageContent> { new FolderMessageContent
                    {
                        ID = directory.ID,
                        IsAutoOpen = false,
                        SessionID = sessionID,
                        ItemType = NamedPipeProtocol.CoreItemType.FOLDER,
                        SendDate = DateTime.Now,
                        Category = directory.Category,
                        Collection = new FolderCollection
                        {
                            Count = directory.FileCount,
                            FileID = directory.FullName,
                            HasThumb = false,
                            Name = directory.Name,
                            Path = directory.FullName,
                            Type = "file",
                            Version = "",
                            Size = directory.Length
                        },
                        Itemlist = item,
                        FragmentCount = (uint)fragmentCount ++,
                        ReceiveCount = 1,
                        FragmentEnd = false
                    } });
                });

                // The closing fragment is always sent, even when empty. Its FragmentEnd true tells
                // the receiver the sequence is complete.
                Send(new List<FolderMessageContent> { new FolderMessageContent
                {
                    ID = directory.ID,
                    IsAutoOpen = false,
                    SessionID = sessionID,
                    ItemType = NamedPipeProtocol.CoreItemType.FOLDER,
                    SendDate = DateTime.Now,
                    Category = directory.Category,
                    Collection = new FolderCollection
                    {
                        Count = directory.FileCount,
                        FileID = directory.FullName,
                        HasThumb = false,
                        Name = directory.Name,
                        Path = directory.FullName,
                        Type = "file",
                        Version = "",
                        Size = directory.Length
                    },
                    Itemlist = curItemGroup,
                    FragmentCount = (uint)fragmentCount ++,
                    ReceiveCount = 1,
                    FragmentEnd = true
                } });
        }

        /// <summary>
        /// Turns the flat Itemlist produced by fragmenting back into a nested tree. Every entry is
        /// keyed by path, each entry is attached under its parent path, and the entry with the
        /// shortest path becomes the root. Itemlist must contain at least one entry, because
        /// ElementAt(0) below needs one. Every file path must contain a separator, because the
        /// parent path is cut at the last one.
        /// </summary>
        public static void ToItemContentTree(this FolderMessageContent mesaageContent, bool backupMode = false)
        {
            // A blank instance of the right type, backup or normal, whose Clone supplies
            // placeholder parents of that same type.
            ItemContent cloneHelper = backupMode ? (ItemContent)new ItemContentForBackup() : (ItemContent)new ItemContent();

            if (mesaageContent.Itemlist != null)
            {
                Dictionary<string, ItemContent> itemDic = new Dictionary<string, ItemContent>();
                mesaageContent.Itemlist.ForEach(item =>
                {
                    if (item.IsCollection)
                    {
                        // Trailing separators are removed so that "a\\b\\" and a file's parent
                        // "a\\b" share one key.
                        item.Path = item.Path.TrimEnd('\\', '/');
                        // A placeholder may already exist because a file in this folder came
                        // first. The real entry takes over the placeholder's children and replaces
                        // it.
                        if (itemDic.ContainsKey(item.Path))
                        {
                            item.Children = itemDic[item.Path].Children;
                            itemDic[item.Path] = item;
                        }
                        else
                        {
                            itemDic[item.Path] = item;
                        }
                        if (item.Children == null)
                        {
                            item.Children = new List<ItemContent>();
                        }
                    }
                    else   //file
                    {
                        // Example: "C:\\x\\f.txt" gives the parent key "C:\\x". A path with no
                        // separator gives -1 and makes Substring throw.
                        string parentPath = item.Path.Substring(0, item.Path.LastIndexOfAny(new[] { '\\', '/' }));
                        ItemContent parent;
                        if (!itemDic.ContainsKey(parentPath))
                        {
                            // The folder entry has not been seen yet, so a placeholder is made
                            // now, using the file's timestamp. A folder entry arriving later
                            // replaces it.
                            parent = cloneHelper.Clone();
                            parent.Path = parentPath;
                            parent.LastWriteTime = item.LastWriteTime;
                            parent.Children = new List<ItemContent>();
                            itemDic[parentPath] = parent;
                        }
                        else
                        {
                            parent = itemDic[parentPath];
                        }

                        ((List<ItemContent>)parent.Children).Add(item);
                    }
                });

                // The second pass links every entry to its parent, once all of them exist. An
                // entry whose parent path is not in the dictionary stays unlinked, which is the
                // case for the root.
                itemDic.ToList().ForEach(item =>
                {
                    int index = item.Value.Path.LastIndexOfAny(new[] { '\\', '/' });
                    // A separator at index 0 would give an empty parent path, so such entries are
                    // never linked.
                    if (index > 0)
                    {
                        string parentPath = item.Value.Path.Substring(0, index);
                        if (itemDic.ContainsKey(parentPath))
                        {
                            ((List<ItemContent>)itemDic[parentPath].Children).Add(item.Value);
                        }
                    }
                });

                // The root is the key with the fewest characters. For example, with "C:\\a" and
                // "C:\\a\\b", the root is "C:\\a". On a tie, the first entry in the dictionary
                // wins.
                ItemContent rootItem = itemDic.ElementAt(0).Value;
                int minPathLength = rootItem.Path.Length;

                itemDic.ToList().ForEach(item =>
                {
                    if (item.Key.Length < minPathLength)
                    {
                        rootItem = item.Value;
                        minPathLength = item.Key.Length;
                    }
                });

                mesaageContent.Collection.Items = rootItem;
                // Clearing the flat list leaves the tree in Collection.Items as the only copy.
                mesaageContent.Itemlist = null;
            }
        }

        /// <summary>
        /// Pre-order depth-first walk: each folder entry is added before its children. A full group
        /// is handed to the callback the moment it reaches GROUP_SIZE, and then replaced. Items
        /// whose Type does not match their class, and types other than FILE and FOLDER, add
        /// nothing.
        /// </summary>
        static void MakeFragmentAndSend(this CoreItemInfo item, ref List<ItemContent> curItemGroup, Action<List<ItemContent>> onFragmentCreate)
        {
            switch (item.Type)
            {
                case NamedPipeProtocol.CoreItemType.FILE:
                    CoreFileInfo file = item as CoreFileInfo;
                    if (file != null)
                    {
                        curItemGroup.Add(new ItemContent
                        {
                            IsCollection = false,
                            Name = file.Name,
                            Path = file.FullName,
                            Length = file.Length,
                            LastWriteTime = file.LastWriteTime,
                        });
                        if (curItemGroup.Count == GROUP_SIZE)
                        {
                            onFragmentCreate(curItemGroup);
                            curItemGroup = new List<ItemContent>();
                        }
                    }
                    break;

                case NamedPipeProtocol.CoreItemType.FOLDER:
                    CoreDirectoryInfo directory = item as CoreDirectoryInfo;
                    if (directory != null)
                    {
                        curItemGroup.Add(new ItemContent { IsCollection = true, Name = directory.Name,
                            Path = directory.FullName, LastWriteTime = directory.LastWriteTime });
                        if (curItemGroup.Count == GROUP_SIZE)
                        {
                            onFragmentCreate(curItemGroup);
                            curItemGroup = new List<ItemContent>();
                        }

                        foreach (var childItem in directory.Children)
                        {
                            MakeFragmentAndSend(childItem, ref curItemGroup, onFragmentCreate);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws when the joined path lies outside the base. For example, base "D:\\Save" with
        /// name "..\\x" resolves to "D:\\x" and is rejected. A rooted name is rejected too, because
        /// Path.Combine then returns the name itself. A null base is treated as empty.
        /// </summary>
        private static string CombineWithinDirectory(string baseDirectory, string name)
        {
            string combined = Path.Combine(baseDirectory ?? string.Empty, name);
            if (!IsWithinDirectory(baseDirectory, combined))
            {
                throw new InvalidDataException(string.Format("Item name '{0}' resolves outside of '{1}'.", name, baseDirectory));
            }
            return combined;
        }

        internal static bool IsWithinDirectory(string baseDirectory, string combined)
        {
            // Both paths are made absolute, relative to the process's current directory, and
            // trailing separators are removed. A root such as "C:\\" is therefore compared as
            // "C:".
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullCombined = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The comparison ignores case. A path equal to the base counts as inside. The added
            // separator stops "D:\\Save2" from matching the base "D:\\Save".
            return string.Equals(fullCombined, fullBase, StringComparison.OrdinalIgnoreCase) ||
                fullCombined.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        static CoreFileType ToCoreFileType(this string value)
        {
            try
            {
                // The parse ignores case, and a numeric string also parses as the matching value.
                // Null, empty or unknown names land in the catch and become File.
                return (CoreFileType)Enum.Parse(typeof(CoreFileType), value, true);
            }
            catch
            {
                Logger.Trace("ToCoreFileType: Unable to convert {0} to any CoreFileType value.", value);
                return CoreFileType.File;
            }
        }

        /// <summary>
        /// Chooses the local destination folder. A non-empty destPath always wins. Otherwise the
        /// starting point is the configured SavePath, which media categories replace with their
        /// mapped folder and MYCOMPUTER replaces with the folder mapped for the source drive. A
        /// missing mapping is logged and leaves SavePath in place. Categories not listed below also
        /// get SavePath.
        /// </summary>
        static string GetSaveDirectory(NamedPipeProtocol.CoreCategoryType type, string srcPath = null, string destPath = null)
        {	
	    if(!string.IsNullOrEmpty(destPath))
            {
                return destPath;
            }
            string saveDirectory = Config.SavePath;
            switch (type)
            {
                case NamedPipeProtocol.CoreCategoryType.CONTACT://联系人
                case NamedPipeProtocol.CoreCategoryType.UNKNOWN:
                case NamedPipeProtocol.CoreCategoryType.SETTINGS://设置
                    saveDirectory = Config.SavePath;
                    break;
                case NamedPipeProtocol.CoreCategoryType.MUSIC://音乐
                case NamedPipeProtocol.CoreCategoryType.DOCUMENT://文档
                case NamedPipeProtocol.CoreCategoryType.PICTURE://图片
                case NamedPipeProtocol.CoreCategoryType.VIDEO://视频
                case NamedPipeProtocol.CoreCategoryType.RINGTONE://铃声
                case NamedPipeProtocol.CoreCategoryType.GAME://游戏
                    PathMapping mappingPath = SpaceChecker.Instance.GetMappingPath(type);
                    if (mappingPath != null)
                    {
                        saveDirectory = mappingPath.NewPath;
                    }
                    else
                    {
                        Logger.Error("CoreItemManager.GetSaveDirectory get empty mapping result for type [{0}]", type.ToString());
                    }
                    break;
                case NamedPipeProtocol.CoreCategoryType.MYCOMPUTER:
                    if (srcPath == null)
                    {
                        return saveDirectory;
                    }

                    // The drive name is the text before ":\\". For example, "E:\\Photos" gives
                    // index 1, so "E" is looked up. Index 0, or no match at all, means there is no
                    // drive prefix.
                    int index = srcPath.IndexOf(":\\");
                    if (index != -1 && index != 0)
                    {
                        PathMapping mapping = SpaceChecker.Instance.GetMappingPath(type, srcPath.Substring(0, index));
                        if (mapping != null)
                        {
                            saveDirectory = mapping.NewPath;
                        }
                        else
                        {
                            Logger.Error("CoreItemManager.GetSaveDirectory get empty mapping result for MyComputer of path [{0}]", srcPath);
                        }
                    }
                    else
                    {
                        Logger.Error("CoreItemManager.GetSaveDirectory path does not have root for path[{0}]", srcPath);
                    }
                    break;
            }
            return saveDirectory;
        }
    }
}
