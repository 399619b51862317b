/*
 * Downloads stock-related web pages, cuts out one section of text, parses it into dates, values or
 * strings, and lines the results up against a caller-supplied ascending time axis. Dates are
 * encoded as floats of the form (year-1900)*10000+month*100+day, so 2010-04-08 becomes 1100408.
 * Every class follows the same path: a public entry method checks a per-stock cache, and on a miss
 * it calls GetFinanceString, which uses UrlGet to read the body as GB2312. The result is parsed
 * and stored in a FIFO queue capped at 100 entries that evicts the oldest. SinaNews, SinaMemord
 * and ShareHolders cache parsed items in static queues guarded by lock, while RzRq caches raw text
 * in a per-instance queue without locking.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

using System.Collections.Generic;

namespace garvinor
{
    /// <summary>
    /// Turns a stock's news list page into parallel arrays of titles and URLs, cached per stock
    /// code.
    /// </summary>
    public class SinaNews
    {
        /// <summary>
        /// Static, so one cache is shared by every instance; lookups scan it linearly and it never
        /// holds more than MAX_FINACE_QUEUE items.
        /// </summary>
        private static Queue<FinanceItem> cacheQueue_ = new Queue<FinanceItem>();
        /// <summary>
        /// The news list is taken from the first occurrence of this marker up to the next
        /// FINANCE_END after it.
        /// </summary>
        public const string FINANCE_START = "<div class=\"datelist\">";
        public const string FINANCE_END = "</ul>";
        public const int MAX_FINACE_QUEUE = 100;

        /// <summary>
        /// Returns the number of titles; the ref arrays are replaced with the cached item's own
        /// arrays, so callers receive shared references, not copies.
        /// </summary>
        public int News(string stockCode,ref string[] newsTitle, ref string[] newsUrl)
        {
            return GetNews(stockCode, ref newsTitle, ref newsUrl);
        }

        /// <summary>
        /// Pairs the i-th timestamp match with the i-th link-text match, so both match lists must
        /// line up in document order; the URL for entry i is looked for only in the text between
        /// that timestamp and its link text.
        /// </summary>
        private FinanceItem ParseNews(string financeContent)
        {
            // Matches optional leading whitespace, then a date and an hh:mm time, for example "
            // 2010-04-08 08:09".
            string expr = @"\s*\d{4}-\d+-\d+\s*\d\d:\d\d";
            
            Regex reg = new Regex(expr, RegexOptions.IgnoreCase);
            MatchCollection mc = reg.Matches(financeContent);

            // Captures link text including the leading '>' and the closing tag, for example ">Some
            // title</a>"; both are stripped below.
            expr = @">[^>]+</a>";
            Regex reg2 = new Regex(expr, RegexOptions.IgnoreCase);
            MatchCollection mc2 = reg2.Matches(financeContent);

            expr = @"http://[^>]+'";
            Regex reg3 = new Regex(expr, RegexOptions.IgnoreCase);

            List<string> title = new List<string>();
            List<string> url = new List<string>();

            for (int i = 0; i < mc.Count; ++i)
            { 
                // Example: " 2010-04-08 08:09" plus " " plus ">Title</a>" becomes "2010-04-08
                // 08:09 Title" after the removals and TrimStart below.
                string line = mc[i].Value.ToString() + " "+ mc2[i].Value.ToString();
                string line2 =  mc2[i].Value.ToString();
                line = line.Replace("\n", "");
                line = line.Replace("\r", "");
                line = line.Replace("\t", "");
                line = line.Replace("</a>","");
                // Removes every '>' in the line, including any that appear inside the title text
                // itself.
                line = line.Replace(">", "");
                line = line.TrimStart();

                title.Add(line);

                // Searches only the slice that starts at the timestamp and ends at the link text,
                // so the href belonging to this entry is picked; Value is an empty string when
                // nothing matches there.
                line2 = reg3.Match(financeContent, mc[i].Index, mc2[i].Index - mc[i].Index).Value;
                line2 = line2.TrimEnd('\'');
                url.Add(line2);
            }

            FinanceItem item = new FinanceItem();
            item.newsTitle = title.ToArray();
            item.newsUrl = url.ToArray();
            return item;
        }

        /// <summary>
        /// A cache hit returns the stored item unchanged. On a miss the item is cached only when
        /// the downloaded section was non-empty, so failed downloads are retried on the next call;
        /// an empty section parses to zero items and returns 0.
        /// </summary>
        private int GetNews(string stockCode, ref string[] newsTitle, ref string[] newsUrl)
        {
            FinanceItem item = FinanceContentFromCache(stockCode);
            if (item == null)
            {
                string content = GetFinanceString(stockCode);
                item = ParseNews(content);
                item.stockCode = stockCode;
                if (item != null && content.Length > 0)
                {
                    AddFinanceItemToCache(stockCode, item);
                }
            }
            newsTitle = item.newsTitle;
            newsUrl = item.newsUrl;

            return item.newsTitle.Length;

        }

        /// <summary>
        /// Builds the page address from the code with an "sh" prefix. Returns an empty string when
        /// the download fails or when either marker is missing.
        /// </summary>
        private string GetFinanceString(string stockCode)
        {
            string url = "http://money.finance.sina.com.cn/corp/go.php/vCB_AllNewsStock/symbol/sh"+stockCode+".phtml";

            string webContent = UrlGet(url);
            if (webContent.Length == 0) return webContent;
            webContent = webContent.Replace("&nbsp;", " ");
            // IndexOf returns -1 when the marker is absent, giving FINANCE_START.Length-1, which
            // the next check catches; if the marker is present, startPos is at least its length.
            int startPos = webContent.IndexOf(FINANCE_START) + FINANCE_START.Length;
            if (startPos < FINANCE_START.Length) return string.Empty;
            int endPos = webContent.IndexOf(FINANCE_END, startPos);
            if (endPos < 0) return string.Empty;
            string content = webContent.Substring(startPos, endPos - startPos);

            return content;
        }

        /// <summary>
        /// Any exception during the request or the read is swallowed and yields "", so every caller
        /// treats an empty string as failure. The body is always decoded as GB2312, whatever the
        /// response declares.
        /// </summary>
        private string UrlGet(string url)
        {
            string context = "";
            try
            {
                WebRequest wReq = WebRequest.Create(url);

                // Get the response instance.
                WebResponse wResp = wReq.GetResponse();
              StreamReader reader = 
                    new StreamReader(wResp.GetResponseStream(), Encoding.GetEncoding("gb2312"));
                context = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                wResp.Close();
            }
            catch (Exception)
            {
            }
            return context;
        }


        /// <summary>
        /// Returns the first queued item whose code matches, or null; the returned object is shared
        /// with the cache.
        /// </summary>
        private FinanceItem FinanceContentFromCache(string stockCode)
        {
            lock (cacheQueue_)
            {
                foreach (FinanceItem item in cacheQueue_)
                {
                    if (item.stockCode == stockCode) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// When the queue is full, the oldest entry is dropped before the new one is added.
        /// Existing entries for the same code are not checked, so lookup returns whichever matching
        /// entry was queued earliest.
        /// </summary>
        private FinanceItem AddFinanceItemToCache(string stockCode, FinanceItem item)
        {
            lock (cacheQueue_)
            {
                if (cacheQueue_.Count >= MAX_FINACE_QUEUE)
                {
                    cacheQueue_.Dequeue();
                }
                cacheQueue_.Enqueue(item);
                return item;
            }
        }
    };

    /// <summary>
    /// Extracts a stock's announcements as text blocks together with their dates, and maps those
    /// dates onto a time axis.
    /// </summary>
    class SinaMemord
    {
        private static Queue<FinanceItem1> cacheQueue_ = new Queue<FinanceItem1>();
        /// <summary>
        /// Tags are stripped before these markers are searched, so they match visible page text,
        /// not HTML.
        /// </summary>
        public const string FINANCE_START = "最新公司公告";
        public const string FINANCE_END = "返回页顶";
        public const int MAX_FINACE_QUEUE = 100;

        /// <summary>
        /// resultSeries must already have timeSeries.Length slots; it is filled by FillTime.
        /// strSeries receives the cached announcement texts. The method returns the number of
        /// announcements.
        /// </summary>
        public int Info( string stockCode, float[] timeSeries, ref float[] resultSeries,ref string[] strSeries)
        {
            return GetInfos(stockCode, timeSeries, ref resultSeries,ref strSeries);
        }

        /// <summary>
        /// A line starting with "(" opens an entry. The following line must hold the date, and
        /// lines are gathered until a blank line, so one entry forms one text block. Both output
        /// arrays are then reversed, so their order is the opposite of page order.
        /// </summary>
        private FinanceItem1 ParseFinance(string financeContent)
        {
            List<float> pubTime = new List<float>();
            List<string> strs = new List<string>();
            StringBuilder infoStr = new StringBuilder();
            StringReader reader = new StringReader(financeContent);
            string line = reader.ReadLine();

            while (line != null)
            {
                if (line.StartsWith("("))
                {
                    infoStr.Append(line+"\r\n");
                    line = reader.ReadLine();
                    //  "(2010-04-08 08:09:10)"
                    string strDate = line.Substring(5, 10);
                    // Passing the dates collected so far lets ParseDate move a repeated date back,
                    // so every pubTime value is unique.
                    pubTime.Add(ParseDate(strDate, pubTime));
                    // The date line itself is the first line appended to the block, because the
                    // loop tests it before reading further.
                    while (!IsBlankLine(line))
                    {
                        infoStr.Append(line+"\r\n");
                        line = reader.ReadLine();    
                    }
                    strs.Add(infoStr.ToString());
                    infoStr.Clear();
                 }
                line = reader.ReadLine();    
            }

            FinanceItem1 item = new FinanceItem1();
            item.pubTime = pubTime.ToArray();
            item.strSeries = strs.ToArray();
            item.strItem = "info";

            // pubTime and strSeries are reversed together, so index i still pairs a date with its
            // text.
            Array.Reverse(item.pubTime);
            Array.Reverse(item.strSeries);
            return item;
        }

        /// <summary>
        /// Blank means empty or whitespace-only; the regex covers every whitespace-only case the
        /// first test does not.
        /// </summary>
        private bool IsBlankLine(string line)
        {
            if (line.Length == 0 || line == "\n" && line == "\t" || line == " ")
            {
                return true;
            }
            string expr = @"^\s*$";
            Regex reg = new Regex(expr, RegexOptions.IgnoreCase);
            MatchCollection mc = reg.Matches(line);
            return (mc.Count > 0);
        }

        /// <summary>
        /// Encodes the first non-empty line as yyyy-mm-dd. While the value already exists in
        /// dateList, it steps back to the previous weekday. Example: 2010-04-08 gives 1100408; if
        /// that is taken, it becomes 1100407. Any parse error returns 0.
        /// </summary>
        private float ParseDate(string line, List<float> dateList)
        {
            float val = 0;
            try
            {
                string lineData = line.Replace("\t", "");
                lineData = lineData.Replace(" ", "");
                // Tabs and spaces are removed first, so only the text before the first newline is
                // treated as the date.
                string[] ds = RemoveEmptyData(lineData.Split('\n'));
                string[] days = ds[0].Split('-');
                int yyyy = int.Parse(days[0]);
                int mm = int.Parse(days[1]);
                int dd = int.Parse(days[2]);
                val = (yyyy - 1900) * 10000 + mm * 100 + dd;
                while (IsDateExist(val, dateList))
                {
                    val = DateSub(ref yyyy, ref mm, ref dd);
                }
            }
            catch (Exception)
            { 
            }
            return val;
        }

        private bool IsDateExist(float date, List<float> dateList)
        {
            foreach (float d in dateList)
            {
                if (d == date) return true;
            }
            return false;
        }

        /// <summary>
        /// Moves back at least one day, then keeps going past Saturdays and Sundays. The ref values
        /// are updated so a repeated call continues from the new date; for example, Monday
        /// 2010-04-12 becomes 1100409, a Friday.
        /// </summary>
        private float DateSub(ref int yyyy, ref int mm, ref int dd)
        {
            DateTime newDate = new DateTime(yyyy, mm, dd);
            TimeSpan ts = new TimeSpan(1, 0, 0, 0);
            do
            {
                newDate -= ts;
            } while (newDate.DayOfWeek == DayOfWeek.Saturday || newDate.DayOfWeek == DayOfWeek.Sunday);
            yyyy = newDate.Year;
            mm = newDate.Month;
            dd = newDate.Day;
            return (newDate.Year - 1900) * 10000 + newDate.Month * 100 + newDate.Day;
            
        }

        private string[] RemoveEmptyData(string[] strArray)
        {
            List<string> strTemp = new List<string>();
            foreach (string str in strArray)
            {
                if (str.Length > 0) strTemp.Add(str);
            }
            return strTemp.ToArray();
        }

        /// <summary>
        /// Walks both ascending arrays together. Each data value is written once, into the first
        /// slot whose date is at or after its own date, and skipped slots get 0. The last slot
        /// always takes the next value. Example: time [1100408] on axis [1100406,1100407,1100409]
        /// gives [0,0,1100408]. Slots after the data runs out keep their old contents.
        /// </summary>
        private void FillTime(float[] time, float[] data, float[] timeSeries, ref float[] resultSeries)
        {
            int j = 0;
            int i = 0;
            while (i < timeSeries.Length && j < time.Length)
            {
                if (timeSeries[i] >= time[j] || i == timeSeries.Length - 1)
                {
                    resultSeries[i] = data[j];
                    ++j;
                    ++i;
                }
                else
                {
                    resultSeries[i] = 0;
                    ++i;
                }
            }
        }

        private void FillData(float[] time, float[] data, float[] timeSeries, ref float[] resultSeries)
        {
            int j = 0;
            int i = 0;
            for (i = 0; i < timeSeries.Length; ++i)
            {
                if (timeSeries[i] < time[0])
                {
                    resultSeries[i] = float.NaN;
                    continue;
                }
                else
                {
                    j = i;
                    break;
                }
            }

            i = j;
            int k = 0;
            while (i < timeSeries.Length && k < time.Length)
            {
                if (timeSeries[i] >= time[k])
                {
                    if (k == time.Length - 1 || timeSeries[i] < time[k + 1])
                    {
                        resultSeries[i] = data[k];
                        if (resultSeries[i] == 0 && i > 0)
                        {
                            resultSeries[i] = resultSeries[i - 1];
                        }
                        ++i;
                        continue;
                    }
                }
                ++k;
            }
        }

        /// <summary>
        /// FillTime receives pubTime as both the dates and the values, so each slot holds an
        /// announcement's encoded date or 0.
        /// </summary>
        private int GetInfos(string stockCode, float[] timeArray, ref float[] valueArray,ref string[] strSeries)
        {
            FinanceItem1 item = FinanceContentFromCache(stockCode);
            if (item == null)
            {
                string content = GetFinanceString(stockCode);
                item = ParseFinance(content);
                item.stockCode = stockCode;
                if (item != null && content.Length > 0)
                {
                    AddFinanceItemToCache(stockCode, item);
                }
            }
            FillTime(item.pubTime, item.pubTime, timeArray, ref valueArray);
            strSeries = item.strSeries;
            return strSeries.Length;
        }

        /// <summary>
        /// Strips every tag, then keeps the text between the first start marker and the first end
        /// marker. It returns empty if either is missing or the end comes before the start.
        /// </summary>
        private string GetFinanceString( string stockCode)
        {
            string url = "http://money.finance.sina.com.cn/corp/view/vCB_AllMemordDetail.php?stockid=" + stockCode;
            string webContent = UrlGet(url);
            if (webContent.Length == 0) return webContent;
            string newSource = Regex.Replace(webContent, @"<[^>]*>", string.Empty);
            int startPos = newSource.IndexOf(FINANCE_START) + FINANCE_START.Length;
            int endPos = newSource.IndexOf(FINANCE_END);
            if (startPos < FINANCE_START.Length || endPos < startPos) return string.Empty;
            string content = newSource.Substring(startPos, endPos - startPos);

            return content;
       }

        /// <summary>
        /// Returns "" on any failure; the body is decoded as GB2312.
        /// </summary>
        private string UrlGet(string url)
        {
            string context = "";
            try
            {
                WebRequest wReq = WebRequest.Create(url);
                WebResponse wResp = wReq.GetResponse();
                StreamReader reader =
                    new StreamReader(wResp.GetResponseStream(), Encoding.GetEncoding("gb2312"));
                context = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                wResp.Close();
            }
            catch (Exception)
            {
            }
            return context;
        }

        /// <summary>
        /// Linear search under the shared lock; returns the first match or null.
        /// </summary>
        private FinanceItem1 FinanceContentFromCache(string stockCode)
        {
            lock (cacheQueue_)
            {
                foreach (FinanceItem1 item in cacheQueue_)
                {
                    if (item.stockCode == stockCode) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Evicts the oldest entry when full. Duplicate codes are not checked.
        /// </summary>
        private FinanceItem1 AddFinanceItemToCache(string stockCode, FinanceItem1 item)
        {
            lock (cacheQueue_)
            {
                if (cacheQueue_.Count >= MAX_FINACE_QUEUE)
                {
                    cacheQueue_.Dequeue();
                }
                cacheQueue_.Enqueue(item);
                return item;
            }
        }
    };


    /// <summary>
    /// Reads one named column of a per-date table for a stock and places its values onto the
    /// caller's time axis at exactly matching dates.
    /// </summary>
    public class RzRq
    {
        /// <summary>
        /// Column labels in table order; NameToIndex turns a label into the index of the matching
        /// line inside a row's text block.
        /// </summary>
        public string[] NAME =
         { "日期","融资余额", "融资买入额", "融资偿还额", "余量金额","融券余量", "融券卖出量", "融券偿还量","融券余额" };

        /// <summary>
        /// Per instance, unlike the other classes' static caches, and accessed without a lock.
        /// </summary>
        private Queue<FinanceItem2> cacheQueue_ = new Queue<FinanceItem2>();
        /// <summary>
        /// The table text is taken from just after this header to the end of the page.
        /// </summary>
        public const string FINANCE_START = "融券余额";
        public const int MAX_FINACE_QUEUE = 100;

        /// <summary>
        /// The cache holds the raw table text, not parsed values, so every call parses again for
        /// the requested column.
        /// </summary>
        public void GetFinance(string stockCode, string financeItem, float[] timeArray, ref float[] valueArray)
        {
            string content = FinanceContentFromCache(stockCode);
            if (content == null)
            {
                content = GetFinanceString(stockCode);
                if (content.Length > 0)
                    AddFinanceItemToCache(stockCode,  content);
            }
            ParseFinance(content,financeItem, timeArray, ref valueArray);
        }

        /// <summary>
        /// Each date match starts a row, whose text runs from the match to the second "--" after
        /// it. Rows are stored from the last array index backward, so the arrays are in the reverse
        /// of page order. Returns the row count, or 0 when no date is found or the column name is
        /// unknown.
        /// </summary>
        private int ParseFinance(string financeContent,string financeItem, float[] timeArray, ref float[] valueArray)
        {
            // The match includes leading whitespace, and the date is read from line[1]. That means
            // the matched whitespace must contain a newline before the date.
            string expr = @"\s*\d{4}-\d+-\d+";
            Regex reg = new Regex(expr, RegexOptions.IgnoreCase);
            MatchCollection mc = reg.Matches(financeContent);

            if (mc.Count == 0) return 0;

            int column = NameToIndex(financeItem);
            if (column == -1) return 0;

            float[] timeSeries = new float[mc.Count];
            float[] valueSeries = new float[mc.Count];
            int i = mc.Count - 1;
            foreach (Match m in mc)
            {
                int startPos = financeContent.IndexOf("--", m.Index);
                int endPos = financeContent.IndexOf("--", startPos + 1);
                string content = financeContent.Substring(m.Index, endPos - m.Index);
                string[] line = content.Split('\n');
                string[] date = line[1].Split('-');
                int yyyy = int.Parse(date[0]);
                int mm = int.Parse(date[1]);
                int dd = int.Parse(date[2]);
                float dateValue = (yyyy - 1900) * 10000 + mm * 100 + dd;
                timeSeries[i] = dateValue;
                // Column 1 is the date column itself, so its value is the encoded date; other
                // columns are parsed from the line at that index.
                valueSeries[i--] = column == 1 ? dateValue : float.Parse(line[column]);
            }

            {
                // BinarySearch needs timeArray sorted ascending. Only when the oldest row date is
                // found exactly are the slots before it set to NaN; a negative (not found) result
                // skips that loop.
                int index = Array.BinarySearch(timeArray, timeSeries[0]);

                for (i = 0; i < index; ++i)
                {
                    valueArray[i] = float.NaN;
                }
                for(i=0;i<timeSeries.Length;++i)
                {
                    index = Array.BinarySearch(timeArray,timeSeries[i]);
                    if (index > timeArray.Length -1) 
                        break;
                    // A negative index means the row's date is not on the axis, so that row is
                    // dropped and the slot keeps whatever it held.
                    if (index >= 0)
                    {
                        valueArray[index] = valueSeries[i];
                    }
                }
                return mc.Count;
            }
        }

        private string GetFinanceString(string stockCode)
        {
            string url = "http://vip.stock.finance.sina.com.cn/q/go.php/vInvestConsult/kind/rzrqstock/index.phtml?symbol="+stockCode+"&bdate=2010-03-01&edate=2030-10-20";

            string webContent = UrlGet(url);
            if (webContent.Length == 0) return webContent;
            string newSource = Regex.Replace(webContent, @"<[^>]*>", string.Empty);
            // Tags are stripped before the search, so the header is matched as visible text; a
            // missing header yields an empty string.
            int startPos = newSource.IndexOf(FINANCE_START) + FINANCE_START.Length;
            if (startPos < FINANCE_START.Length) return string.Empty;
            string content = newSource.Substring(startPos);

            return content;
        }

        /// <summary>
        /// Returns "" on any failure; the body is decoded as GB2312.
        /// </summary>
        private string UrlGet(string url)
        {
            string context = "";
            try
            {
                WebRequest wReq = WebRequest.Create(url);
                WebResponse wResp = wReq.GetResponse();
                StreamReader reader =
                    new StreamReader(wResp.GetResponseStream(), Encoding.GetEncoding("gb2312"));
                context = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                wResp.Close();
            }
            catch (Exception)
            {
            }
            return context;
        }

        /// <summary>
        /// Returns the first cached text for the code, or null.
        /// </summary>
        private string FinanceContentFromCache( string stockCode)
        {
            foreach (FinanceItem2 item in cacheQueue_)
            {
                if (item.stockCode == stockCode) return item.content;
            }
            return null;
        }

        /// <summary>
        /// Drops the oldest entry when the queue is full, then appends a new entry holding the raw
        /// text.
        /// </summary>
        private void AddFinanceItemToCache(string stockCode, string content)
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

        /// <summary>
        /// Returns position+1, for example the label at index 1 maps to 2 and so reads line[2] of a
        /// row, or -1 when the name is absent.
        /// </summary>
        private int NameToIndex( string name)
        {
            for (int i = 0; i < NAME.Length; ++i)
            {
                if (NAME[i] == name) return i + 1;
            }
            return -1;
        }
    };

    /// <summary>
    /// Parses a stock's shareholder history into per-period series and maps one chosen series onto
    /// a time axis.
    /// </summary>
    class ShareHolders
    {
        private static Queue<FinanceItem3> cacheQueue_ = new Queue<FinanceItem3>();
        /// <summary>
        /// Used twice: to find the section start in GetFinanceString, and as the row label for end
        /// dates in ParseFinance.
        /// </summary>
        public const string FINANCE_START = "截至日期";
        public const string FINANCE_END = "返回页顶";
        public const int MAX_FINACE_QUEUE = 100;

        /// <summary>
        /// The five public methods differ only in the key string they pass. FillResult compares
        /// against the same literals, so changing a key in one place requires the same change in
        /// the other.
        /// </summary>
        public void ShareHoldersCount(string stockCode, float[] timeSeries, ref float[] resultSeries)
        {
            GetFinance(stockCode, "股东总数", timeSeries, ref resultSeries);
        }

        public void SharesPerHolders(string stockCode, float[] timeSeries, ref float[] resultSeries)
        {
            GetFinance(stockCode, "平均持股", timeSeries, ref resultSeries);
        }

        public void Top10Holders(string stockCode, float[] timeSeries, ref float[] resultSeries)
        {
            GetFinance(stockCode, "十大股东", timeSeries, ref resultSeries);
        }

        public void EndTime(string stockCode, float[] timeSeries, ref float[] resultSeries)
        {
            GetFinance(stockCode, "截止时间", timeSeries, ref resultSeries);
        }

        public void PubTime(string stockCode, float[] timeSeries, ref float[] resultSeries)
        {
            GetFinance(stockCode, "发布时间", timeSeries, ref resultSeries);
        }

        /// <summary>
        /// The cached item holds all five series, so after one download the other four keys are
        /// answered from the cache.
        /// </summary>
        private void GetFinance(string stockCode, string financeItem, float[] timeArray, ref float[] valueArray)
        {
            FinanceItem3 item = FinanceContentFromCache(stockCode);
            if (item == null)
            {
                string content = GetFinanceString(stockCode,financeItem);
                item = ParseFinance(content);
                item.stockCode = stockCode;
                if (item != null && content.Length > 0)
                {
                    AddFinanceItemToCache(stockCode, item);
                }
            }
            FillResult(item, financeItem, timeArray,ref valueArray);
        }

        /// <summary>
        /// Scans line by line for row labels. A value is read from the next line, or from the
        /// second next line for the average. A holder-table header hands the reader to
        /// ParseTopHolders, which sums the table. All arrays are reversed together. FillData
        /// indexes each series by the position of its end date, so the series are expected to be
        /// parallel to toTime.
        /// </summary>
        private FinanceItem3 ParseFinance(string financeContent)
        {
            List<float> pubTime = new List<float>();
            List<float> endTime = new List<float>();
            List<float> shareHodersCount = new List<float>();
            List<float> sharesPerHolders = new List<float>();
            List<float> topHolders = new List<float>();

            StringReader reader = new StringReader(financeContent);
            string line = reader.ReadLine();
            while (line != null)
            {
                if (!IsBlankLine(line))
                {
                    if (line.IndexOf(FINANCE_START) >= 0)
                    {
                        line = reader.ReadLine();
                        endTime.Add(ParseDate(line));
                    }
                    else if (line.IndexOf("公告日期") >= 0)
                    {
                        line = reader.ReadLine();
                        pubTime.Add(ParseDate(line));
                    }
                    else if (line.IndexOf("股东总数") >= 0)
                    {
                        line = reader.ReadLine();
                        shareHodersCount.Add(ParseDouble(line));
                    }
                    else if (line.IndexOf("平均持股数") >= 0)
                    {
                        // The average holding value is two lines below its label, so one line is
                        // skipped.
                        reader.ReadLine();
                        line = reader.ReadLine();
                        sharesPerHolders.Add(ParseDouble(line));
                    }
                    else if (line.IndexOf("股本性质") >= 0)
                    {
                        // Skips the line right after the header before the holder rows begin.
                        reader.ReadLine();
                        List<float> hoders = ParseTopHolders(reader);
                        topHolders.Add(SumTopHolder(hoders));
                    }
                }
                line = reader.ReadLine();
            }

            FinanceItem3 item = new FinanceItem3();
            item.pubTime = pubTime.ToArray();
            item.toTime = endTime.ToArray();
            item.shareHoldersCount = shareHodersCount.ToArray();
            item.sharesPerHolders = sharesPerHolders.ToArray();
            item.topHolders = topHolders.ToArray();

            Array.Reverse(item.pubTime);
            Array.Reverse(item.toTime);
            Array.Reverse(item.shareHoldersCount);
            Array.Reverse(item.sharesPerHolders);
            Array.Reverse(item.topHolders);
            return item;
        }

        private bool IsBlankLine(string line)
        {
            if (line.Length == 0 || line == "\n" && line == "\t" || line == " ")
            {
                return true;
            }
            string expr = @"^\s*$";
            Regex reg = new Regex(expr, RegexOptions.IgnoreCase);
            MatchCollection mc = reg.Matches(line);
            return (mc.Count > 0);
        }

        /// <summary>
        /// Same encoding as the other date parsers, without the duplicate shifting; any parse error
        /// yields 0.
        /// </summary>
        private float ParseDate(string line)
        {
            float val = 0;
            try
            {
                string lineData = line.Replace("\t", "");
                lineData = lineData.Replace(" ", "");
                string[] ds = RemoveEmptyData(lineData.Split('\n'));
                string[] days = ds[0].Split('-');
                int yyyy = int.Parse(days[0]);
                int mm = int.Parse(days[1]);
                int dd = int.Parse(days[2]);
                val = (yyyy - 1900) * 10000 + mm * 100 + dd;
            }
            catch (Exception)
            {
            }
            return val;
        }

        /// <summary>
        /// Parses the number at the very start of the line. Example: " 12345.67 x" gives 12345.67.
        /// The pattern can match an empty string, so a line that starts with other text gives an
        /// empty first match; Parse then throws and the method returns 0.
        /// </summary>
        private float ParseDouble(string line)
        {
            float val = 0;
            try
            {
                string expr = @"\s*-?(\d*)*(\.)?(\d*)*";
                Regex reg = new Regex(expr, RegexOptions.IgnoreCase);
                MatchCollection mc = reg.Matches(line);

                if (mc.Count > 0)
                {
                    val = float.Parse(mc[0].Value.ToString());
                }

            }
            catch (Exception)
            {
            }
            return val;
        }

        /// <summary>
        /// Reads until five consecutive blank lines or the end of the text. A non-blank line whose
        /// leading number is positive, such as a rank, starts a row, and the value is parsed from
        /// the third line after it. Lines consumed here are not seen again by ParseFinance.
        /// </summary>
        private List<float>  ParseTopHolders(StringReader reader)
        {
            List<float> holders = new List<float>();
            string line = reader.ReadLine();
            int blankCount = 0;
            while (line != null)
            {
               if (IsBlankLine(line))
                {
                    blankCount++;
                }else
                {
                    blankCount = 0;
                    float item = ParseDouble(line);
                    if (item > 0)
                    {
                        reader.ReadLine();
                        reader.ReadLine();
                        line = reader.ReadLine();
                        holders.Add(ParseDouble(line));
                    }
                }
               // Non-blank lines reset the counter, so only five blanks in a row end the table.
               if (blankCount >= 5) break;
               line = reader.ReadLine();
            }
            return holders;
        }

        private string[] RemoveEmptyData(string[] strArray)
        {
            List<string> strTemp = new List<string>();
            foreach (string str in strArray)
            {
                if (str.Length > 0) strTemp.Add(str);
            }
            return strTemp.ToArray();
        }

        /// <summary>
        /// Returns 0 for an empty list.
        /// </summary>
        private float SumTopHolder(List<float> hoders)
        {
            float val = 0;
            foreach (float h in hoders)
            {
                val += h;
            }
            return val;
        }

        /// <summary>
        /// Places each value once, in the first slot at or after its date, and writes 0 into
        /// skipped slots. Values dated after the last slot are never placed.
        /// </summary>
        private void FillTime(float[] time, float[] data, float[] timeSeries, ref float[] resultSeries)
        {
            int j = 0;
            int i = 0;
            while (i < timeSeries.Length && j < time.Length)
            {
                if (timeSeries[i] >= time[j])
                {
                    resultSeries[i] = data[j];
                    ++j;
                    ++i;
                }
                else
                {
                    resultSeries[i] = 0;
                    ++i;
                }
            }
        }

        /// <summary>
        /// Builds a step series. Slots before the first date get NaN; after that, each slot takes
        /// data[k] for the last time[k] at or before it. A zero value is replaced by the previous
        /// slot's value. Example: time [1100331,1100630], data [5,7], axis
        /// [1100301,1100401,1100701] gives [NaN,5,7].
        /// </summary>
        private void FillData(float[] time, float[] data, float[] timeSeries, ref float[] resultSeries)
        {
            int j = 0;
            int i = 0;
            for (i = 0; i < timeSeries.Length; ++i)
            {
                if (time.Length == 0 || timeSeries[i] < time[0])
                {
                    resultSeries[i] = float.NaN;
                    continue;
                }
                else
                {
                    j = i;
                    break;
                }
            }

            i = j;
            int k = 0;
            while (i < timeSeries.Length && k < time.Length)
            {
                if (timeSeries[i] >= time[k])
                {
                    if (k == time.Length - 1 || timeSeries[i] < time[k + 1])
                    {
                        resultSeries[i] = data[k];
                        if (resultSeries[i] == 0 && i > 0)
                        {
                            resultSeries[i] = resultSeries[i - 1];
                        }
                        ++i;
                        continue;
                    }
                }
                ++k;
            }
        }

        /// <summary>
        /// Counts, averages and top-holder sums become step series keyed by end date. End and
        /// publication dates are each placed once, keyed by end date. An unknown key leaves
        /// resultSeries untouched.
        /// </summary>
        private void FillResult(FinanceItem3 item,string strItem, float[] timeSeries, ref float[] resultSeries)
        {
            if (strItem == "股东总数")
            {
                FillData(item.toTime, item.shareHoldersCount,timeSeries, ref resultSeries);
            }else if(strItem == "平均持股")
            {
                FillData(item.toTime, item.sharesPerHolders,timeSeries, ref resultSeries);
            }else if(strItem == "十大股东")
            {
                FillData(item.toTime, item.topHolders,timeSeries, ref resultSeries);
            }else if(strItem == "截止时间")
            {
                FillTime(item.toTime, item.toTime,timeSeries, ref resultSeries);
            }else if(strItem == "发布时间")
            {
                FillTime(item.toTime, item.pubTime, timeSeries, ref resultSeries);
            }
        }

        /// <summary>
        /// The first occurrence of FINANCE_START is skipped, and the content begins at the second
        /// occurrence itself, so the parser sees that label line. With fewer than two occurrences,
        /// the result is empty.
        /// </summary>
        private string GetFinanceString(string stockCode,string itemStr)
        {
            string url = "http://money.finance.sina.com.cn/corp/go.php/vCI_StockHolder/stockid/"+stockCode+".phtml";

            string webContent = UrlGet(url);
            if (webContent.Length == 0) return webContent;
            string newSource = Regex.Replace(webContent, @"<[^>]*>", string.Empty);
            int startPos = newSource.IndexOf(FINANCE_START) + FINANCE_START.Length;
            startPos = newSource.IndexOf(FINANCE_START,startPos);
            // The end marker is searched from the beginning of the text, so an earlier occurrence
            // before startPos makes the result empty.
            int endPos = newSource.IndexOf(FINANCE_END);
            if (startPos < 0 || endPos < startPos) return string.Empty;
            string content = newSource.Substring(startPos, endPos - startPos);

            return content;
        }

        /// <summary>
        /// Returns "" on any failure; the body is decoded as GB2312.
        /// </summary>
        private string UrlGet(string url)
        {
            string context = "";
            try
            {
                WebRequest wReq = WebRequest.Create(url);

                // Get the response instance.
                WebResponse wResp = wReq.GetResponse();
                StreamReader reader =
                    new StreamReader(wResp.GetResponseStream(), Encoding.GetEncoding("gb2312"));
                context = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                wResp.Close();
            }
            catch (Exception)
            {
            }
            return context;
        }

        /// <summary>
        /// Linear search under the shared lock; returns the first match or null.
        /// </summary>
        private FinanceItem3 FinanceContentFromCache(string stockCode)
        {
            lock (cacheQueue_)
            {
                foreach (FinanceItem3 item in cacheQueue_)
                {
                    if (item.stockCode == stockCode) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Evicts the oldest entry when full; duplicate codes are not checked.
        /// </summary>
        private FinanceItem3 AddFinanceItemToCache(string stockCode, FinanceItem3 item)
        {
            lock (cacheQueue_)
            {
                if (cacheQueue_.Count >= MAX_FINACE_QUEUE)
                {
                    cacheQueue_.Dequeue();
                }
                cacheQueue_.Enqueue(item);
                return item;
            }
        }
    };
}
