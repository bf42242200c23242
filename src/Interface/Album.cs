/*
 * Album title, artist and cover path; album lookups may overwrite Cover.
 */
namespace SolraVio.Interface
{
    public class Album
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Cover { get; set; }
    }
}
