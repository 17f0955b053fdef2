namespace SeltaDex
{
    /// <summary>
    /// A resource of the material database that a search found.
    /// </summary>
    public class SearchResult
    {
        public string ResourceId { get; set; }

        public string Name { get; set; }
    }
}
