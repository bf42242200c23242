/*
 * Artist name plus a genre that an info lookup fills in.
 */
namespace SolraVio.Interface
{
    public class Artist
    {
        public string Name { get; set; }
        public string Genre { get; set; }
    }
}
