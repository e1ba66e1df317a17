/*
 * Stub of the main site and the address page, for running and testing the reader where neither can
 * be reached: HttpListener on 127.0.0.1, every page made from its request. Arguments: the main
 * site's port (0 leaves it unstarted, so its pages fail to connect), the address page's port, and
 * --down, which makes the main site answer 503 to every page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs;

public sealed class Site : IDisposable
{
    static readonly Dictionary<string, string> sections = new()
    {
        ["/"] = "推荐首页", ["/meiriyitu"] = "每日一图", ["/bizhituku"] = "壁纸图库", ["/jingpintubao"] = "精品图包",
        ["/zigouziyuan"] = "自购资源", ["/hejixiazai"] = "合集下载", ["/xiurwxl"] = "秀人网系列", ["/vip-prices"] = "会员中心",
        ["/user"] = "个人中心", ["/user/coin"] = "每日签到", ["/user/fav"] = "我的收藏", ["/user/down"] = "下载记录", ["/user/order"] = "我的订单",
    };
    readonly List<HttpListener> listeners = [];
    readonly HashSet<string> sessions = [];
    readonly bool down;

    public Site(int main, int addressPage, bool down = false)
    {
        this.down = down;
        if (main > 0) Listen(main, MainSite);
        if (addressPage > 0) Listen(addressPage, AddressPage);
    }

    static void Main(string[] args)
    {
        using var site = new Site(int.Parse(args[0]), int.Parse(args[1]), args.Contains("--down"));
        Console.WriteLine($"main site on 127.0.0.1:{args[0]}, address page on 127.0.0.1:{args[1]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Dispose() { foreach (var l in listeners) l.Close(); }

    void Listen(int port, Action<HttpListenerRequest, HttpListenerResponse> serve)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        listeners.Add(listener);
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                // A reader that stopped loading leaves a closed connection behind.
                try { serve(c.Request, c.Response); c.Response.Close(); } catch (Exception) { c.Response.Abort(); }
            }
        }) { IsBackground = true }.Start();
    }

    void MainSite(HttpListenerRequest ask, HttpListenerResponse answer)
    {
        var path = ask.Url.AbsolutePath.TrimEnd('/');
        if (path == "") path = "/";
        if (down) { Send(answer, 503, Page("服务暂不可用", "<p>503</p>", false)); return; }
        var sid = ask.Cookies["sid"]?.Value;
        bool signedIn;
        lock (sessions) signedIn = sid is not null && sessions.Contains(sid);
        if (path == "/login" && ask.QueryString["signin"] == "1")
        {
            var id = Guid.NewGuid().ToString("N");
            lock (sessions) sessions.Add(id);
            answer.AppendHeader("Set-Cookie", $"sid={id}; Path=/");
            Redirect(answer, "/user/");
        }
        else if (path.StartsWith("/user") && !signedIn) Redirect(answer, "/login");
        else if (path == "/files/pack.zip")
        {
            answer.AddHeader("Content-Disposition", "attachment; filename=\"pack.zip\"");
            answer.ContentType = "application/zip";
            var data = Encoding.UTF8.GetBytes("pack requested at " + DateTime.UtcNow.ToString("o"));
            answer.OutputStream.Write(data, 0, data.Length);
        }
        else if (path == "/" && ask.QueryString["s"] is { } query)
            Send(answer, 200, Page("搜索结果：" + WebUtility.HtmlEncode(query), "<p><a href=\"/1.html\">与「" + WebUtility.HtmlEncode(query) + "」相关的第 1 篇</a></p>", signedIn));
        else if (path == "/login") Send(answer, 200, Page("登录", "<p><a href=\"/login?signin=1\">以测试账号登录</a></p>", signedIn));
        else if (System.Text.RegularExpressions.Regex.Match(path, @"^/([0-9]+)\.html$") is { Success: true } post)
            Send(answer, 200, Page("第 " + post.Groups[1].Value + " 篇", "<p>正文</p>", signedIn));
        else if (sections.TryGetValue(path, out var title))
            Send(answer, 200, Page(title, string.Concat(Enumerable.Range(1, 3).Select(n => $"<p><a href=\"/{n}.html\">{title} · 第 {n} 篇</a></p>")), signedIn));
        else Send(answer, 404, Page("页面不存在", "<p>" + WebUtility.HtmlEncode(path) + "</p>", signedIn));
    }

    static void AddressPage(HttpListenerRequest ask, HttpListenerResponse answer)
    {
        if (ask.Url.AbsolutePath == "/frame") { Send(answer, 200, "<title>frame</title>"); return; }
        if (ask.Url.AbsolutePath != "/") { Send(answer, 404, "<title>404</title>"); return; }
        Send(answer, 200, """
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>地址发布页</title></head><body>
            <h1>最新地址</h1>
            <p><a href="https://selrorel.com/">selrorel.com</a></p>
            <p><a href="https://cyvatia.com/?from=reader">带参数的地址</a></p>
            <p><a href="https://example.org/">其他网站</a></p>
            <p><a href="/frame">框架页</a></p>
            <iframe src="/frame"></iframe>
            </body></html>
            """);
    }

    static string Page(string title, string content, bool signedIn) => $$"""
        <!DOCTYPE html><html><head><meta charset="utf-8"><title>{{title}} - selrorel</title></head>
        <body class="{{(signedIn ? "logged-in" : "")}}">
        <header class="site-header"><nav class="m-navbar"><a href="/">首页</a></nav>{{(signedIn ? "<span class=\"avatar-warp\"></span><span class=\"display-name\">读者</span>" : "<a href=\"/login\">登录</a>")}}</header>
        <h1>{{title}}</h1>{{content}}
        <ul>
          <li><a href="/1.html">第 1 篇</a></li><li><a href="/meiriyitu">每日一图</a></li><li><a href="/vip-prices/">会员中心</a></li>
          <li><a href="http://selrorel.com/old.html">旧版页面</a></li><li><a href="https://cyvatia.com/">地址发布页</a></li>
          <li><a href="/files/pack.zip">下载图包</a></li>
        </ul>
        <button id="fullscreen" onclick="document.documentElement.requestFullscreen()">全屏</button>
        <button id="notify" onclick="Notification.requestPermission().then(s=>document.title=s)">通知</button>
        <div class="rollbar"><div class="actions"><a href="https://wpa.qq.com/msgrd?v=3&amp;uin=10001" target="_blank">联系客服</a></div></div>
        </body></html>
        """;

    static void Redirect(HttpListenerResponse answer, string path)
    {
        answer.StatusCode = 302;
        answer.AddHeader("Location", path);
    }

    static void Send(HttpListenerResponse answer, int status, string html)
    {
        var data = Encoding.UTF8.GetBytes(html);
        answer.StatusCode = status;
        answer.ContentType = "text/html; charset=utf-8";
        answer.OutputStream.Write(data, 0, data.Length);
    }
}
