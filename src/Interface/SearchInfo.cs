/*
 * Holds the query text the search lookups match against.
 */
namespace SolraVio.Interface
{
    public class SearchInfo
    {
        public string Query { get; set; }
    }
}
