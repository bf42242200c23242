/*
 * Track title, performer and album name as the connectors report them.
 */
namespace SolraVio.Interface
{
    public class Track
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
    }
}
