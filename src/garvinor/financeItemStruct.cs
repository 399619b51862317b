/*
 * Plain data holders for per-stock records: news titles and links, item series over publication
 * times, raw text content, and shareholder statistics over time ranges.
 */
namespace garvinor
{
    class FinanceItem
    {
        public string stockCode = "";
        public string[] newsTitle;
        public string[] newsUrl;
    }

    class FinanceItem1
    {
        public string stockCode = "";
        public string strItem = "";
        public string[] strSeries;
        public float[] pubTime;
    }

    /// <summary>
    /// SinaFinance uses this as a cache entry that pairs a stock code with its extracted summary
    /// text.
    /// </summary>
    class FinanceItem2
    {
        public string stockCode = "";
        public string content = "";
    }

    class FinanceItem3
    {
        public string stockCode = "";
        public string strItem = "";
        public float[] pubTime;
        public float[] toTime;
        public float[] shareHoldersCount;
        public float[] sharesPerHolders;
        public float[] topHolders;
    }
}
