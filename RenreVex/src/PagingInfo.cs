/*
 * Paging window with a 1-based StartRow; it defaults to the first row and 10 rows per page.
 */
namespace RenreVex
{
    public class PagingInfo
    {
        public PagingInfo()
        {
            this.StartRow = 1;
            this.RecordsPerPage = 10;
        }

        public int StartRow { get; set; }
        public int RecordsPerPage { get; set; }
    }
}
