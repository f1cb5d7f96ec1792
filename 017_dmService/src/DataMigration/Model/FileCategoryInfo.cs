/*
 * Holds one category's item list and last write time, together with an ID of its own.
 */
using System;
using System.Collections.Generic;

using MigrationTool.Transfer.Core;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model
{
    class FileCategoryInfo
    {
        public FileCategoryInfo(CoreCategoryType category)
        {
            Category = category;
            // A fresh GUID in "N" form, 32 hex digits without hyphens, so two instances of the
            // same category still get distinct IDs.
            ID = Guid.NewGuid().ToString("N");
        }

        public CoreCategoryType Category
        {
            get;
            set;
        }

        public string ID
        {
            get;
            set;
        }

        public DateTime LastWriteTime
        {
            get;
            set;
        }

        public IEnumerable<CoreItemInfo> FileList
        {
            get;
            set;
        }
    }
}
