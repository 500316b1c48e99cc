namespace Continua.Shared
{
    /// <summary>
    /// One page of a list: 1-based page number, page size, sort ("Name" or "Name desc") and a
    /// filter text.
    /// </summary>
    public class Paging
    {
        public Paging()
        {
        }

        public Paging(int page, int pageSize, string sort, string filter)
        {
            Page = page;
            PageSize = pageSize;
            Sort = sort;
            Filter = filter;
        }

        /// <summary>
        /// The first page of 20, unsorted and unfiltered; a new instance each time, since callers
        /// change it.
        /// </summary>
        public static Paging Default => new Paging(1, 20, null, null);

        public int Page { get; set; }
        public int PageSize { get; set; }
        public string Sort { get; set; }
        public string Filter { get; set; }
    }
}
