/*
 * Timestamped messages that carry a user name. InteractionInfo holds those two values; CommandInfo
 * adds a TransferCmd, and ContextStatusInfo adds both a TransferCmd and a CoreContextStatus. Each
 * type also has a parameterless constructor, so an instance can be created empty and filled
 * through its setters.
 */
using System;

namespace DMigration.NamedPipeProtocol
{
    public class InteractionInfo
    {
        private System.DateTime m_Time;
        private string m_UserName;

        public DateTime Time
        {
            get
            {
                return m_Time;
            }

            set
            {
                m_Time = value;
            }
        }

        public string UserName
        {
            get
            {
                return m_UserName;
            }

            set
            {
                m_UserName = value;
            }
        }
    }

    public class CommandInfo : InteractionInfo
    {
        private TransferCmd m_Cmd;

        public CommandInfo()
        {
        }

        /// <summary>
        /// Sets only the user name and the command. Time stays at default(DateTime) until it is
        /// assigned.
        /// </summary>
        public CommandInfo(string username, TransferCmd cmd)
        {
            m_Cmd = cmd;
            UserName = username;
        }

        public TransferCmd Cmd
        {
            get
            {
                return m_Cmd;
            }

            set
            {
                m_Cmd = value;
            }
        }
    }

    /// <summary>
    /// The status is a CoreContextStatus, whose aliases share values with their targets. For
    /// example, a status received as Connection_Completed compares equal to Connected.
    /// </summary>
    public class ContextStatusInfo : InteractionInfo
    {
        private TransferCmd m_Cmd;
        private CoreContextStatus m_ContextStatus;

        public ContextStatusInfo()
        {
        }

        /// <summary>
        /// Sets only the user name and the status. Cmd and Time are left at their default values.
        /// </summary>
        public ContextStatusInfo(string username, CoreContextStatus status)
        {
            m_ContextStatus = status;
            UserName = username;
        }

        public TransferCmd Cmd
        {
            get
            {
                return m_Cmd;
            }

            set
            {
                m_Cmd = value;
            }
        }

        public CoreContextStatus ContextStatus
        {
            get
            {
                return m_ContextStatus;
            }

            set
            {
                m_ContextStatus = value;
            }
        }
    }
}
