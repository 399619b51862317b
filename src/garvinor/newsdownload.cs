/*
 * Downloads a stock's financial summary page from Sina and keeps the text between two markers in a
 * static queue shared by all instances. It then reads one named item from that text as a time
 * series. FinanceYear and FinanceQuarter both go through GetFinance, which checks the cache before
 * downloading. ParseFinance pairs report dates with the item's values and spreads them over the
 * caller's requested times, writing into the caller's array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;

namespace garvinor
{
    /// <summary>
    /// Times on both sides use (year - 1900) * 10000 + month * 100 + day, so t / 10000 gives the
    /// year part and (t / 100) % 100 gives the month.
    /// </summary>
    class SinaFinance
    {
        //
        //--时间序列指标
        //

        public const string FINANCE_START = "项目：财务摘要";
        /// <summary>
        /// GetFinanceString keeps only the tag-free text between FINANCE_START and this marker.
        /// </summary>
        public const string FINANCE_END = "点击近期部分数据内容";

        //
        //--全局数组
        //
        static Queue<FinanceItem2> cacheQueue_ = new Queue<FinanceItem2>();
        /// <summary>
        /// Once the cache holds this many entries, adding one first drops the oldest.
        /// </summary>
        public const int MAX_FINACE_QUEUE = 100;


        //
        // _FinanceYear
        //
        public const int YEAR = 0;
        /// <summary>
        /// In yearly mode only the last report of each year is used; valueArray must be at least as
        /// long as timeArray.
        /// </summary>
        public void FinanceYear(string stockCode, string financeItem, float[] timeArray, ref float[] valueArray)
        {
            GetFinance(stockCode, financeItem, YEAR, timeArray, ref valueArray);
        }

        //
        // _FinanceQuarter
        //
        public const int QUARTER = 1;
        public void FinanceQuarter(string stockCode, string financeItem, float[] timeArray, ref float[] valueArray)
        {
            GetFinance(stockCode, financeItem, QUARTER, timeArray, ref valueArray);
        }

        //
        // GetFinance
        //
        private void GetFinance(string stockCode, string financeItem, int ftype, float[] timeArray, ref float[] valueArray)
        {
            // A cache hit skips the download, and only non-empty text is cached, so a failed fetch
            // is tried again on the next call.
            string content = FinanceContentFromCache(stockCode);
            if (content == null)
            {
                content = GetFinanceString(stockCode);
                if (content.Length > 0)
                    AddFinanceItemToCache(stockCode, content);
            }

            // The returned match count is discarded; when parsing aborts, valueArray is left
            // exactly as passed in.
            ParseFinance(content, financeItem, ftype,
                timeArray, ref valueArray);
        }

        //
        // ParseFinance
        // content来自Sina的解析。若网络数据变化,本函数可能返回0
        //
        private int ParseFinance(string financeContent, string financeItem, int ftype,
            float[] timeArray, ref float[] valueArray)
        {
            string patten = "截止日期\\s*\\d{4}-\\d+-\\d+";
            Regex r = new Regex(patten, RegexOptions.IgnoreCase);
            MatchCollection mcDate = r.Matches(financeContent);
            // The value pattern is the item name, optional whitespace, an optional minus, and then
            // digits with an optional dot.
            patten = financeItem + "\\s*-?(\\d*)*(\\.)?(\\d*)*";
            r = new Regex(patten, RegexOptions.IgnoreCase);
            MatchCollection mcValue = r.Matches(financeContent);
            // Dates and values are paired by position, so differing counts or no dates at all
            // return 0 before anything is written.
            if (mcDate.Count != mcValue.Count || mcDate.Count == 0)
            {
                return 0;
            }

            float[] dateArrayTmp = new float[mcDate.Count];
            float[] valueArrayTmp = new float[mcValue.Count];
            ExtractDateArray(mcDate, ref dateArrayTmp);
            ExtractValueArray(mcValue, ref valueArrayTmp);

            if (ftype == YEAR)
            {
                YearDataArray(ref dateArrayTmp, ref valueArrayTmp);
            }

            // Requested times whose year part is below that of dateArrayTmp[0] get NaN; startIndex
            // marks the first time that is not below it.
            int startIndex = 0;
            for (int i = 0; i < timeArray.Length; i++)
            {
                int quarterYear = (int)(timeArray[i] / 10000);
                int dataYear = (int)(dateArrayTmp[0] / 10000);
                if (quarterYear < dataYear)
                {
                    valueArray[i] = float.NaN;
                }

                else
                {
                    startIndex = i;
                    break;
                }
            }


            // This is a two-pointer walk: a requested time takes the current report's value while
            // it does not lie past that report, otherwise the next report is tried. Times still
            // unvisited when the reports run out keep their old values.
            int dataIndex = 0;
            for (int i = startIndex; i < timeArray.Length; )
            {
                if (dataIndex >= dateArrayTmp.Length)
                    break;

                int quarterYear = (int)(timeArray[i] / 10000);
                int quarterNum = (int)((timeArray[i] / 100) % 100);
                int dataYear = (int)(dateArrayTmp[dataIndex] / 10000);
                int dataNum = (int)((dateArrayTmp[dataIndex] / 100) % 100);
                bool isAssign = false;
                if (ftype == QUARTER)
                {
                    // (n - 1) / 3 maps months 1-3 to 0, 4-6 to 1 and so on; for example, month 5
                    // against month 6 gives 1 <= 1, so the value is assigned.
                    isAssign = 
                        quarterYear <= dataYear &&
                        ((quarterNum - 1) / 3) <= ((dataNum - 1) / 3);
                }
                else
                {
                    isAssign = (quarterYear <= dataYear);
                }

                if (isAssign)
                {
                    valueArray[i] = valueArrayTmp[dataIndex];
                    i++;
                }
                else
                {
                    dataIndex++;
                }

            }

            return mcDate.Count;
        }

        //
        // ExtractDateArray
        //
        private void ExtractDateArray(MatchCollection mc, ref float[] dateArrayTmp)
        {
            // Filling from the end reverses the match order, so the first date found in the text
            // lands in the last slot.
            int i = mc.Count - 1;
            foreach (Match m in mc)
            {
                string s = m.Value.ToString();
                // Only what follows the last newline inside the match is split; if the match has
                // no newline, the whole match remains.
                int tn = s.LastIndexOf("\n");
                string s1 = s.Substring(tn + 1);
                String[] sArr = s1.Split(new char[] { '-' });
                int y = int.Parse(sArr[0]);
                int mm = int.Parse(sArr[1]);
                int d = int.Parse(sArr[2]);
                const int PUB_TIME_OFFSET = 1900;
                // For example, year y, month 9, day 30 gives (y - 1900) * 10000 + 930.
                float timeStamp = (y - PUB_TIME_OFFSET) * 10000 + mm * 100 + d;
                dateArrayTmp[i--] = timeStamp;
            }
        }

        //
        // ExtractValueArray
        //
        private void ExtractValueArray(MatchCollection mc, ref float[] valueArrayTmp)
        {
            // This uses the same reversal as ExtractDateArray, so values stay aligned with their
            // dates by index.
            int i = mc.Count - 1;
            foreach (Match m in mc)
            {
                string s = m.Value.ToString();
                int tn = s.LastIndexOf("\n");
                string s1 = s.Substring(tn + 1);
                float f = 0;
                // A tail that is not a number, including an empty one, is stored as 0 instead of
                // failing.
                try
                {
                    f = float.Parse(s1);
                }
                catch (System.Exception)
                {

                }
                valueArrayTmp[i--] = f;
            }
        }

        //
        // YearDataArray
        //
        private void YearDataArray(ref float[] timeArray, ref float[] valueArray)
        {
            List<float> timeArrayTmp = new List<float>();
            List<float> valueArrayTmp = new List<float>();
            // An entry is kept only when the next one has a different year part, so the last entry
            // of each equal-year run survives. The final entry is compared with 0 and is kept
            // unless its year part is 0. For example, year parts 110, 110, 111 keep the second and
            // third entries.
            for (int i = 0; i < timeArray.Length; i++)
            {
                int cy = (int)(timeArray[i] / 10000); //当前年份
                int ny =  i == timeArray.Length-1 ? 0 : (int)(timeArray[i+1] / 10000); //下一年份
                if (cy != ny)
                {
                    timeArrayTmp.Add(timeArray[i]);
                    valueArrayTmp.Add(valueArray[i]);
                }
            }
            // The ref arguments are replaced with new, possibly shorter arrays.
            timeArray = timeArrayTmp.ToArray();
            valueArray = valueArrayTmp.ToArray();
        }

        //
        // GetFinanceString
        //
        private string GetFinanceString(string stockCode)
        {
            string urlPath = "http://money.finance.sina.com.cn/corp/go.php/vFD_FinanceSummary/stockid/"
                + stockCode + ".phtml";
            string content = UrlGet(urlPath);
            if (content.Length == 0)
                return content;
            string text1 = Regex.Replace(content, "<[^>]*>", string.Empty);
            int startIndex = text1.IndexOf(FINANCE_START) + FINANCE_START.Length;
            int endIndex = text1.IndexOf(FINANCE_END);
            // startIndex below the marker length means IndexOf returned -1; a missing end marker,
            // or one that comes before the start, also yields empty.
            if (startIndex < FINANCE_START.Length || endIndex < startIndex)
                return string.Empty;
            string financeString = text1.Substring(startIndex, endIndex - startIndex);
            return financeString;
        }

        private string UrlGet(string url)
        {
            string pageHtml = "";
            try
            {
                WebRequest wRequest = WebRequest.Create(url);
                WebResponse wResponse = wRequest.GetResponse();
                // The page is decoded as gb2312; any exception while requesting or reading leaves
                // pageHtml empty, which callers treat as failure.
                StreamReader sr = new StreamReader(wResponse.GetResponseStream(),
                    System.Text.Encoding.GetEncoding("gb2312"));
                pageHtml = sr.ReadToEnd();
                sr.Close();
                sr.Dispose();
                wResponse.Close();
            }
            catch (System.Exception)
            {
            }
            return pageHtml;
        }

        private string FinanceContentFromCache(string stockCode)
        {
            // cacheQueue_ is static, so this lock guards it across all instances; lookup is a
            // linear scan that returns the first entry for the code.
            lock (cacheQueue_)
            {
                foreach (FinanceItem2 item in cacheQueue_)
                {
                    if (item.stockCode == stockCode)
                    {
                        return item.content;
                    }
                }
            }
            return null;
        }

        private void AddFinanceItemToCache(string stockCode, string content)
        {
            lock (cacheQueue_)
            {
                if (cacheQueue_.Count >= MAX_FINACE_QUEUE)
                {
                    cacheQueue_.Dequeue();
                }
                FinanceItem2 item = new FinanceItem2();
                item.stockCode = stockCode;
                item.content = content;
                cacheQueue_.Enqueue(item);
            }
        }
    }
}
