/*
 * A pin code string paired with the time it was last updated, stored as a long.
 */
namespace CommonModel.Models
{
    public class PinCode
    {
        public string Code
        {
            get;
            set;
        }
        public long UpdatedTime
        {
            get;
            set;
        }
    }
}
