using System;
using Newtonsoft.Json;

namespace MigrationPipe
{
    /// <summary>
    /// Handler of one command read from the pipe: the command number and its argument, which
    /// arrives as the text that was sent (a string as it was, anything else as its JSON).
    /// </summary>
    public delegate void MessageReceivedHandler(int type, object args);

    /// <summary>
    /// One command on the pipe. Args is the sent string itself, or the JSON of a non-string
    /// argument, or an empty string when none was sent (the handlers read every argument).
    /// </summary>
    public class CommandMessage
    {
        public int Type { get; set; }

        public string Args { get; set; }

        public CommandMessage()
        {
        }

        public CommandMessage(int type, object args)
        {
            Type = type;
            Args = args == null ? string.Empty : args as string ?? JsonConvert.SerializeObject(args);
        }

        internal static int ToType(Enum type)
        {
            return Convert.ToInt32(type);
        }
    }
}
