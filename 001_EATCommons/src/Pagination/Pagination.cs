/*
 * Carries one page of site collection rows for the UI, together with where the page starts, the
 * page size and the total matching count. A caller can derive the page count from these, for
 * example a Total of 45 with a PageSize of 20 gives 3 pages.
 */
using System.Collections;

namespace EAT.Commons.Pagination
{
    /// <summary>
    /// 站点集合的分页数据
    /// </summary>
    public class Pagination
    {
        /// <summary>
        /// 当前页的数据（SiteEntity.ToVO()）
        /// </summary>
        private ICollection _data;

        /// <summary>
        /// 当前页第一条数据的序号
        /// </summary>
        private int _startIndex;

        private int _pageSize;

        /// <summary>
        /// 符合条件的总条数
        /// </summary>
        private int _total;

        public ICollection Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public int StartIndex
        {
            get { return _startIndex; }
            set { _startIndex = value; }
        }

        public int PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public int Total
        {
            get { return _total; }
            set { _total = value; }
        }
    }
}
