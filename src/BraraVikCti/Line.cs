/*
 * Describes one line by numeric id and display name, with an error message text.
 */
namespace BraraVikCti
{
    public class Line
    {
        public int Id
        {
            get; set;
        }

        public string Name
        {
            get; set;
        }

        public string ErrorMessage
        {
            get; set;
        }
    }
}
