// 例子: 做通达信(TDX)为插件做的事: 由股票代码和首末日期生成工作日的DATE序列, 调用各个作业, 打印结果.
// 用法: example <股票代码> <首日 yyyy-mm-dd> <末日 yyyy-mm-dd> <财务摘要项目>
using System;
using System.Collections.Generic;
using garvinor;

/// <summary>
/// Builds a DATE series of the weekdays from args[1] to args[2] inclusive, encoded as
/// (year-1900)*10000+month*100+day, so 2010-04-08 becomes 1100408. It prints the news titles and
/// links for args[0], then the announcement texts. It then fills one float column per job through
/// Add, each job writing into its own array as long as the date series. Finally it prints every
/// column, one row per day, separated by tabs.
/// </summary>
class Example
{
    /// <summary>
    /// The shape the jobs share: the stock code, the DATE series, and a result array the job fills
    /// in place.
    /// </summary>
    delegate void Series(string stockCode, float[] timeSeries, ref float[] resultSeries);

    static void Main(string[] args)
    {
        string code = args[0];
        List<float> days = new List<float>();
        // Both bounds are parsed on every pass; Saturdays and Sundays are skipped, so no DATE
        // value falls on a weekend.
        for (DateTime d = DateTime.Parse(args[1]); d <= DateTime.Parse(args[2]); d = d.AddDays(1))
        {
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                days.Add((d.Year - 1900) * 10000 + d.Month * 100 + d.Day);
        }
        float[] date = days.ToArray();

        string[] titles = null, urls = null;
        new SinaNews().News(code, ref titles, ref urls);
        Console.WriteLine("== 新闻");
        for (int i = 0; i < titles.Length; i++)
            Console.WriteLine(titles[i] + "  " + urls[i]);

        string[] texts = null;
        float[] info = new float[date.Length];
        new SinaMemord().Info(code, date, ref info, ref texts);
        Console.WriteLine("== 公告");
        foreach (string text in texts)
            Console.WriteLine(text.TrimEnd());

        List<string> names = new List<string> { "日期", "公告" };
        List<float[]> columns = new List<float[]> { date, info };
        // Each job gets a fresh zeroed array, so a day the job leaves alone prints as 0.
        void Add(string name, Series job)
        {
            float[] values = new float[date.Length];
            job(code, date, ref values);
            names.Add(name);
            columns.Add(values);
        }
        RzRq rzrq = new RzRq();
        // Index 0 of NAME is skipped; each other name becomes one column.
        for (int i = 1; i < rzrq.NAME.Length; i++)
        {
            // Copied into a variable declared inside the loop so each lambda captures its own name
            // rather than the shared loop counter.
            string column = rzrq.NAME[i];
            Add(column, (string c, float[] t, ref float[] v) => rzrq.GetFinance(c, column, t, ref v));
        }
        ShareHolders holders = new ShareHolders();
        Add("股东总数", holders.ShareHoldersCount);
        Add("平均持股", holders.SharesPerHolders);
        Add("十大股东", holders.Top10Holders);
        Add("截止时间", holders.EndTime);
        Add("发布时间", holders.PubTime);
        SinaFinance finance = new SinaFinance();
        // The fourth argument names the finance summary item, asked for once by year and once by
        // quarter.
        Add(args[3] + "(年)", (string c, float[] t, ref float[] v) => finance.FinanceYear(c, args[3], t, ref v));
        Add(args[3] + "(季)", (string c, float[] t, ref float[] v) => finance.FinanceQuarter(c, args[3], t, ref v));

        Console.WriteLine("== 序列");
        Console.WriteLine(string.Join("\t", names));
        for (int i = 0; i < date.Length; i++)
            Console.WriteLine(string.Join("\t", columns.ConvertAll(values => values[i].ToString("0.##"))));
    }
}
