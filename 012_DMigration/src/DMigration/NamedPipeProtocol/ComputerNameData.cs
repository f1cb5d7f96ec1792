/*
 * Wraps a single computer name string in a property backed by a private field. The name is null
 * until set.
 */
namespace DMigration.NamedPipeProtocol
{
    public class ComputerNameData
    {
        private string computerName;
        public string ComputerName
        {
            get
            {
                return computerName;
            }

            set
            {
                computerName = value;
            }
        }
    }
}
