/*
 * A file or directory entry carried in TransmissionData's FileList. It holds the entry's kind,
 * short name and full name, each in a private field behind a plain property.
 */
using System;

namespace DMigration.NamedPipeProtocol
{
    public class DmFileInfo
    {
        /// <summary>
        /// Directory is 0 and File is 1. A new DmFileInfo whose Type is never set therefore reads
        /// as Directory.
        /// </summary>
        public enum FileType
        {
            Directory = 0x00,
            File = 0x01
        };
        private FileType type;
        private string name;
        private string fullname;

        public FileType Type
        {
            get
            {
                return type;
            }

            set
            {
                type = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public string FullName
        {
            get
            {
                return fullname;
            }

            set
            {
                fullname = value;
            }
        }
    }
}
