/*
 * A tagged message. The type field names which of the other fields carries the payload, and
 * GetNeededMsg reads the field that type selects. A sender sets type plus the matching field. A
 * reader calls GetNeededMsg and casts the returned object according to type.
 */
using System;
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class TransmissionData
    {
        /// <summary>
        /// Because ProtocalInfo is a struct, the Protocal property returns a copy. An assignment
        /// such as data.Protocal.Version = x does not compile, so build a ProtocalInfo and assign
        /// it whole.
        /// </summary>
        public struct ProtocalInfo
        {
            private string version;
            public string Version { get { return version; }
                set { version = value; }
            }
            private string compatible;
            public string Compatible { get { return compatible; }
                set { compatible = value; }
            }
        }

        public enum ConnectionStatus { NoSet, UnConnected, Connecting, Connected, Rejected };
        /// <summary>
        /// Login and Register have no payload field in this class. GetNeededMsg treats them like
        /// NoSet and returns an empty string for them.
        /// </summary>
        public enum DataType { NoSet, Login,Register, SharedKey, ComputerName, ConnectionStatus, OldOrNewComputer, FileList,Protocal};
        public enum OldOrNewComputer { NoSet, Old, New };

        private DataType _type;
        private string _sharedKey;
        private string _computerName;
        private ConnectionStatus _connectionStatus;
        private OldOrNewComputer _oldOrNewComputer;
        private List<DmFileInfo> fileList;
        private ProtocalInfo _pInfo;

        public DataType type
        {
            get
            {
                return _type;
            }

            set
            {
                _type = value;
            }
        }

        public string SharedKey
        {
            get
            {
                return _sharedKey;
            }

            set
            {
                _sharedKey = value;
            }
        }

        public string ComputerName
        {
            get
            {
                return _computerName;
            }

            set
            {
                _computerName = value;
            }
        }

        public ConnectionStatus Status
        {
            get
            {
                return _connectionStatus;
            }

            set
            {
                _connectionStatus = value;
            }
        }

        public OldOrNewComputer OldNewComputer
        {
            get
            {
                return _oldOrNewComputer;
            }

            set
            {
                _oldOrNewComputer = value;
            }
        }

        public List<DmFileInfo> FileList
        {
            get
            {
                return fileList;
            }

            set
            {
                fileList = value;
            }
        }

       public ProtocalInfo Protocal
        {
            get
            {
                return _pInfo;
            }

            set
            {
                _pInfo = value;
            }
        }
        /// <summary>
        /// Returns the payload as an object. SharedKey and ComputerName give strings, the two
        /// status types give the enum name as a string, FileList gives a List&lt;DmFileInfo&gt;,
        /// and Protocal gives a boxed ProtocalInfo. data must not be null, since data.type is read
        /// first.
        /// </summary>
        public static object GetNeededMsg(TransmissionData data)
        {
            switch(data.type)
            {
                case DataType.SharedKey:
                    return data.SharedKey;
                case DataType.ComputerName:
                    return data.ComputerName;
                case DataType.ConnectionStatus:
                    // string.Format renders the enum value's name, so Connected gives "Connected".
                    // A numeric value that is not a defined member gives its number instead.
                    return string.Format("{0}", data.Status);
                case DataType.OldOrNewComputer:
                    // Reads the private field directly, which gives the same value as
                    // OldNewComputer. It is formatted to the member's name, such as "Old".
                    return string.Format("{0}", data._oldOrNewComputer);
                case DataType.FileList:
                    return data.FileList;
                case DataType.Protocal:
                    return data.Protocal;
                // Every other type, including NoSet, Login and Register, yields an empty string
                // rather than null.
                default:
                    return "";
            }
        }
    }
}
