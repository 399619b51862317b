using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Stubs;
using Xunit;

namespace garvinor.Tests
{
    // 替身在本机的空闲端口上运行, 库经 WebRequest.DefaultWebProxy 访问它
    public class SinaSiteFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Start has already begun listening, so Urls
        /// holds the real address.
        /// </summary>
        readonly WebApplication site = SinaSite.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));

        public SinaSiteFixture()
        {
            // This is a global setting that every request in the test process sees.
            WebRequest.DefaultWebProxy = new WebProxy(site.Urls.First());
        }

        public void Dispose()
        {
            site.StopAsync().Wait();
        }
    }

    public class JobTests : IClassFixture<SinaSiteFixture>
    {
        // 首末日期之间工作日的 DATE 序列
        static float[] Days(string first, string last)
        {
            // Counts days inclusively: 2010-04-05 (Monday) to 2010-04-16 gives 12 days, less the
            // weekend of the 10th and 11th, so 10 values. Values of this size stay exact as
            // floats.
            return Enumerable.Range(0, (int)(DateTime.Parse(last) - DateTime.Parse(first)).TotalDays + 1)
                .Select(i => DateTime.Parse(first).AddDays(i))
                .Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                .Select(d => (float)((d.Year - 1900) * 10000 + d.Month * 100 + d.Day)).ToArray();
        }

        static float At(float[] date, float[] values, float day)
        {
            // The day must be in the series; otherwise IndexOf gives -1 and the array access
            // throws.
            return values[Array.IndexOf(date, day)];
        }

        [Fact]
        public void NewsAreTitlesAndLinksNewestFirst()
        {
            string[] titles = null, urls = null;
            // The return value is the number of items; each title starts with its time and comes
            // newest first.
            Assert.Equal(3, new SinaNews().News("600000", ref titles, ref urls));
            Assert.Equal("2010-04-13 15:20 浦发银行一季度净利润同比增长", titles[0]);
            Assert.Equal("2010-04-08 10:30 银行股午后走强 浦发银行涨逾百分之二", titles[2]);
            Assert.Equal("http://finance.sina.com.cn/stock/s/20100413/15201.shtml", urls[0]);
            Assert.Equal("http://finance.sina.com.cn/stock/s/20100408/10303.shtml", urls[2]);
        }

        [Fact]
        public void AnnouncementsGetOneWeekdayEachOldestFirst()
        {
            float[] date = Days("2010-04-05", "2010-04-16");
            float[] values = new float[date.Length];
            string[] texts = null;
            // The texts come oldest first, although the site lists them newest first.
            Assert.Equal(3, new SinaMemord().Info("600000", date, ref values, ref texts));
            Assert.StartsWith("(600000)浦发银行：关于次级债券发行的公告\r\n公告日期：2010-04-08\r\n本公司获准发行次级债券。", texts[0]);
            Assert.StartsWith("(600000)浦发银行：第一季度报告", texts[1]);
            Assert.StartsWith("(600000)浦发银行：董事会决议公告", texts[2]);
            // 同一个星期二的两条公告: 较早的一条落在星期一
            Assert.Equal(new float[] { 0, 0, 0, 1100408, 0, 1100412, 1100413, 0, 0, 0 }, values);
        }

        [Fact]
        public void MarginColumnOnItsDaysNaNBeforeTheFirst()
        {
            // The weekdays are 0329, 0330, 0331, 0401, 0402, 0405, 0406 and 0407. Days before the
            // first margin row (0331) are NaN, and weekdays without a row are 0.
            float[] date = Days("2010-03-29", "2010-04-07");
            float[] values = new float[date.Length];
            new RzRq().GetFinance("600000", "融资余额", date, ref values);
            Assert.Equal(new float[] { float.NaN, float.NaN, 653000, 1520000, 2310000, 0, 3052000, 0 }, values);
            float[] days = new float[date.Length];
            // The date column puts each row's own DATE on its day.
            new RzRq().GetFinance("600000", "日期", date, ref days);
            Assert.Equal(new float[] { float.NaN, float.NaN, 1100331, 1100401, 1100402, 0, 1100406, 0 }, days);
        }

        [Fact]
        public void ShareHoldersAreStepSeriesWithReportDates()
        {
            float[] date = Days("2009-09-28", "2010-04-30");
            ShareHolders holders = new ShareHolders();
            float[] count = new float[date.Length], perHolder = new float[date.Length], top = new float[date.Length];
            float[] end = new float[date.Length], pub = new float[date.Length];
            holders.ShareHoldersCount("600000", date, ref count);
            holders.SharesPerHolders("600000", date, ref perHolder);
            holders.Top10Holders("600000", date, ref top);
            holders.EndTime("600000", date, ref end);
            holders.PubTime("600000", date, ref pub);

            // The count is NaN before the first report's end date (0930). It holds 177263 through
            // 1230 and switches on 1231, the next report's end date.
            Assert.True(float.IsNaN(At(date, count, 1090929)));
            Assert.Equal(177263, At(date, count, 1090930));
            Assert.Equal(177263, At(date, count, 1091230));
            Assert.Equal(173512, At(date, count, 1091231));
            Assert.Equal(169458, At(date, count, 1100430));
            Assert.True(float.IsNaN(At(date, perHolder, 1090929)));
            Assert.Equal(32592.6f, At(date, perHolder, 1100330));
            Assert.Equal(33372.1f, At(date, perHolder, 1100331));
            // Checked to two decimals because the values are floats.
            Assert.Equal(42.59, At(date, top, 1091230), 2);
            Assert.Equal(46.61, At(date, top, 1100330), 2);
            Assert.Equal(40.6, At(date, top, 1100430), 2);

            float[] reportDays = { 1090930, 1091231, 1100331 };
            // The end-time series is nonzero only on the three report end days, and on each of
            // them it holds that same day.
            Assert.Equal(reportDays, date.Where((d, i) => end[i] != 0));
            Assert.Equal(reportDays, reportDays.Select(d => At(date, end, d)));
            // The publication-time series carries each report's publication DATE on its end day
            // and is 0 on every other day.
            Assert.Equal(new float[] { 1091028, 1100331, 1100428 }, reportDays.Select(d => At(date, pub, d)));
            Assert.Equal(3, pub.Count(v => v != 0));
        }

        [Fact]
        public void FinanceItemByQuarterAndByYear()
        {
            float[] date = Days("2008-12-29", "2010-04-30");
            float[] quarter = new float[date.Length], year = new float[date.Length];
            SinaFinance finance = new SinaFinance();
            finance.FinanceQuarter("600000", "每股净资产-摊薄/期末股数", date, ref quarter);
            finance.FinanceYear("600000", "每股净资产-摊薄/期末股数", date, ref year);

            // The quarter series is NaN before the first value. Its value changes between 0630 and
            // 0701 and again between 1231 and 0104, and it is 0 on 1100401.
            Assert.True(float.IsNaN(At(date, quarter, 1081231)));
            Assert.Equal(8.03f, At(date, quarter, 1090630));
            Assert.Equal(8.37f, At(date, quarter, 1090701));
            Assert.Equal(8.56f, At(date, quarter, 1091231));
            Assert.Equal(9.01f, At(date, quarter, 1100104));
            Assert.Equal(0, At(date, quarter, 1100401));

            // The year series stays at 8.56 through 2009 and is 9.01 from 2010-01-04.
            Assert.True(float.IsNaN(At(date, year, 1081231)));
            Assert.Equal(8.56f, At(date, year, 1090105));
            Assert.Equal(8.56f, At(date, year, 1090701));
            Assert.Equal(9.01f, At(date, year, 1100104));
            Assert.Equal(9.01f, At(date, year, 1100430));
        }

        [Fact]
        public void UnknownStockGivesNothing()
        {
            // Five weekdays, matching the five preset values; the site answers 404 for this stock.
            float[] date = Days("2010-04-05", "2010-04-09");
            float[] values = { 1, 2, 3, 4, 5 };
            string[] titles = null, urls = null, texts = null;
            Assert.Equal(0, new SinaNews().News("999999", ref titles, ref urls));
            // An empty array is returned, not null.
            Assert.Empty(urls);
            Assert.Equal(0, new SinaMemord().Info("999999", date, ref values, ref texts));
            new RzRq().GetFinance("999999", "融资余额", date, ref values);
            new ShareHolders().EndTime("999999", date, ref values);
            new SinaFinance().FinanceQuarter("999999", "每股净资产-摊薄/期末股数", date, ref values);
            // No job touched the array, so the preset values survive.
            Assert.Equal(new float[] { 1, 2, 3, 4, 5 }, values);
        }

        [Fact]
        public async Task PageWithoutItsMarkersGivesNothingAndIsFetchedAgain()
        {
            // 600001: 600000 的数据, 其中一条新闻的链接是 https
            string dir = Path.Combine(AppContext.BaseDirectory, "data");
            // Rewritten on every run into the data folder the fixture serves.
            File.WriteAllText(Path.Combine(dir, "600001.json"), File.ReadAllText(Path.Combine(dir, "600000.json"))
                .Replace("http://finance.sina.com.cn/stock/s/20100412", "https://finance.sina.com.cn/stock/s/20100412"));
            float[] date = Days("2010-03-29", "2010-04-02");
            float[] values = new float[date.Length];
            string[] titles = null, urls = null, texts = null;
            RzRq rzrq = new RzRq();
            ShareHolders holders = new ShareHolders();
            SinaFinance finance = new SinaFinance();

            // 先是一个没有数据标记的维护页
            IWebProxy standIn = WebRequest.DefaultWebProxy;
            // Answers every path with plain text, so no page carries the markers the library looks
            // for.
            WebApplication maintenance = WebApplication.Create();
            maintenance.MapFallback("{**path}", () => "Service unavailable");
            maintenance.Urls.Add("http://127.0.0.1:0");
            maintenance.Start();
            WebRequest.DefaultWebProxy = new WebProxy(maintenance.Urls.First());
            try
            {
                Assert.Equal(0, new SinaNews().News("600001", ref titles, ref urls));
                Assert.Equal(0, new SinaMemord().Info("600001", date, ref values, ref texts));
                rzrq.GetFinance("600001", "融资余额", date, ref values);
                finance.FinanceYear("600001", "每股净资产-摊薄/期末股数", date, ref values);
                holders.ShareHoldersCount("600001", date, ref values);
                // Checks the array as the last of these calls left it.
                Assert.All(values, v => Assert.True(float.IsNaN(v)));
            }
            finally
            {
                WebRequest.DefaultWebProxy = standIn;
                await maintenance.StopAsync();
            }

            // 然后是替身: 维护页没有留在缓存里, 页面再取一次; 新闻的链接仍与标题成对
            Assert.Equal(3, new SinaNews().News("600001", ref titles, ref urls));
            // Index 2 is the oldest item (0408); its http link still pairs with its title even
            // though the 0412 link is now https.
            Assert.Equal("http://finance.sina.com.cn/stock/s/20100408/10303.shtml", urls[2]);
            Assert.Equal(3, new SinaMemord().Info("600001", date, ref values, ref texts));
            rzrq.GetFinance("600001", "融资余额", date, ref values);
            Assert.Equal(653000, At(date, values, 1100331));
            holders.ShareHoldersCount("600001", date, ref values);
            Assert.Equal(169458, At(date, values, 1100402));
            finance.FinanceYear("600001", "每股净资产-摊薄/期末股数", date, ref values);
            Assert.Equal(9.01f, At(date, values, 1100402));
        }

        [Fact]
        public void UnknownColumnOrItemLeavesTheSeries()
        {
            float[] date = Days("2010-03-29", "2010-04-02");
            float[] values = { 1, 2, 3, 4, 5 };
            // Neither this margin column nor this finance item exists, so the series keeps its
            // values.
            new RzRq().GetFinance("600000", "成交量", date, ref values);
            new SinaFinance().FinanceYear("600000", "每股现金含量", date, ref values);
            Assert.Equal(new float[] { 1, 2, 3, 4, 5 }, values);
        }
    }
}
