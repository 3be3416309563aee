/*
 * Holds a phone system name as a settable string with no validation.
 */
namespace BraraVikCti
{
    public class PhoneSystem
    {
        public string Name
        {
            get; set;
        }
    }
}
