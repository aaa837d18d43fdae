/*
 * Holds a named path; Server keeps a list of these per site.
 */
namespace FTPRushCore.Models
{
    public class BookMark
    {
        public string Name { get; set; }
        public string Path { get; set; }

        public BookMark() { }
    }
}
