/*
 * Records whether a computer is the old or the new one, using a nested enum. A new instance reads
 * NoSet (0) until OldOrNew is set.
 */
namespace DMigration.NamedPipeProtocol
{
    public class OldOrNewComputerData
    {
        public enum ComputerType { NoSet, Old, New };
        private ComputerType oldOrNew;
        public ComputerType OldOrNew
        {
            get
            {
                return oldOrNew;
            }

            set
            {
                oldOrNew = value;
            }
        }
    }
}
