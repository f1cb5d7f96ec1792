/*
 * Wraps a single shared key string in a property over a private field. The key is null until set.
 */
namespace DMigration.NamedPipeProtocol
{
    public class SharedKeyData
    {
        private string sharedKey;
        public string SharedKey
        {
            get
            {
                return sharedKey;
            }

            set
            {
                sharedKey = value;
            }
        }
    }
}
