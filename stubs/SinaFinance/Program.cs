// 新浪财经网站的替身 (a stand-in for Sina Finance's website): not Sina's code, only what the library reads.
// For a stock code it serves the five pages the library asks for, built from data/<code>.json and
// gb2312-encoded, newest first as Sina lists them; an unknown stock gets 404.
// The library's URLs are fixed, so http_proxy points them here: pages are served by path and query, whatever the Host.
// 用法: SinaFinance [http://127.0.0.1:8080]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Stubs
{
    /// <summary>
    /// Each request reads and deserializes data/&lt;code&gt;.json again with web (camel-case) JSON
    /// options. The chosen renderer sorts its records by date string, newest first, and the
    /// fragment is wrapped in a gb2312 page. Margin rows are kept only when their date lies between
    /// bdate and edate by ordinal string comparison, and the margin table always ends with a "--"
    /// row.
    /// </summary>
    record News(string Time, string Title, string Url);
    record Announcement(string Date, string Title, string[] Text);
    record Margin(string Date, double[] Values);
    record Holder(string Name, long Shares, double Percent, string Nature);
    record HolderReport(string End, string Published, long Count, double PerHolder, Holder[] Top);
    record FinanceReport(string End, Dictionary<string, string> Items);
    record Stock(News[] News, Announcement[] Announcements, Margin[] Margin, HolderReport[] Holders, FinanceReport[] Finance);

    public static class SinaSite
    {
        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8080", Path.Combine(AppContext.BaseDirectory, "data")).WaitForShutdown();
        }

        // 启动替身; url 可用端口0, 实际地址见返回值的 Urls
        public static WebApplication Start(string url, string dataDir)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            WebApplication app = WebApplication.Create();
            app.MapGet("/corp/go.php/vCB_AllNewsStock/symbol/sh{code}.phtml", (string code) => Page(dataDir, code, NewsPage));
            app.MapGet("/corp/view/vCB_AllMemordDetail.php", (string stockid) => Page(dataDir, stockid, MemordPage));
            app.MapGet("/q/go.php/vInvestConsult/kind/rzrqstock/index.phtml", (string symbol, string bdate, string edate) =>
                Page(dataDir, symbol, (s, code) => MarginPage(s, bdate, edate)));
            app.MapGet("/corp/go.php/vCI_StockHolder/stockid/{code}.phtml", (string code) => Page(dataDir, code, HolderPage));
            app.MapGet("/corp/go.php/vFD_FinanceSummary/stockid/{code}.phtml", (string code) => Page(dataDir, code, FinancePage));
            app.Urls.Add(url);
            app.Start();
            return app;
        }

        static IResult Page(string dataDir, string code, Func<Stock, string, string> render)
        {
            string file = Path.Combine(dataDir, code + ".json");
            if (!File.Exists(file)) return Results.NotFound();
            Stock stock = JsonSerializer.Deserialize<Stock>(File.ReadAllText(file), JsonSerializerOptions.Web);
            string html = "<html><head><meta charset=\"gb2312\"></head><body>\n" + render(stock, code) + "\n</body></html>\n";
            return Results.Bytes(Encoding.GetEncoding("gb2312").GetBytes(html), "text/html; charset=gb2312");
        }

        // 一个单元格一行
        static string Row(params object[] cells)
        {
            return "<tr>" + string.Concat(cells.Select(c => "\n<td>" + c + "</td>")) + "</tr>";
        }

        static string NewsPage(Stock s, string code)
        {
            return "<div class=\"datelist\"><ul>\n" + string.Concat(s.News.OrderByDescending(n => n.Time).Select(n =>
                "&nbsp;&nbsp;&nbsp;&nbsp;" + n.Time.Replace(" ", "&nbsp;") + "&nbsp;&nbsp;<a target='_blank' href='" + n.Url + "'>" + n.Title + "</a><br>\n"))
                + "</ul></div>";
        }

        static string MemordPage(Stock s, string code)
        {
            return "<h2>最新公司公告</h2>\n" + string.Concat(s.Announcements.OrderByDescending(a => a.Date).Select(a =>
                "<div>(" + code + ")" + a.Title + "</div>\n公告日期：" + a.Date + "<br>\n" + string.Concat(a.Text.Select(t => t + "<br>\n")) + "<br>\n"))
                + "<a href=\"#top\">返回页顶</a>";
        }

        static string MarginPage(Stock s, string bdate, string edate)
        {
            return "<table>\n<tr><th>日期</th><th>融资余额</th><th>融资买入额</th><th>融资偿还额</th><th>融券余量金额</th>"
                + "<th>融券余量</th><th>融券卖出量</th><th>融券偿还量</th><th>融券余额</th></tr>"
                + string.Concat(s.Margin.Where(m => string.CompareOrdinal(m.Date, bdate) >= 0 && string.CompareOrdinal(m.Date, edate) <= 0)
                    .OrderByDescending(m => m.Date).Select(m => Row(m.Values.Cast<object>().Prepend(m.Date).ToArray())))
                + Row("--", "--") + "\n</table>";
        }

        static string HolderPage(Stock s, string code)
        {
            return "<div>截至日期：<select><option>全部</option></select></div>\n<table>" + string.Concat(s.Holders.OrderByDescending(h => h.End).Select(h =>
                Row("截至日期", h.End) + Row("公告日期", h.Published) + Row("股东总数", h.Count) + Row("平均持股数", "(按总股本计算)", h.PerHolder)
                + Row("编号", "股东名称", "持股数量(股)", "持股比例(%)", "股本性质") + "\n"
                + string.Concat(h.Top.Select((t, i) => Row(i + 1, t.Name, t.Shares, t.Percent, t.Nature))) + "\n\n\n\n\n"))
                + "\n</table>\n<a href=\"#top\">返回页顶</a>";
        }

        static string FinancePage(Stock s, string code)
        {
            return "<table>\n<tr><th>项目：财务摘要</th></tr>" + string.Concat(s.Finance.OrderByDescending(f => f.End).Select(f =>
                Row("截止日期", f.End) + string.Concat(f.Items.Select(i => Row(i.Key, i.Value)))))
                + "\n</table>\n<p>点击近期部分数据内容可查看历史数据</p>";
        }
    }
}
