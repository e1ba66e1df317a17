/*
 * The reader built as Main builds it, driven through Go, its tiles, keys and the view's link list,
 * against the stub sites on free loopback ports.
 */
using Microsoft.Web.WebView2.WinForms;
using Stubs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACGLight.Tests;

/// <summary>
/// A reader on the one UI thread, with its own stub sites: main (false leaves it unstarted), down
/// (it answers 503) and address (the address page runs).
/// </summary>
sealed class Run : IDisposable
{
    /// <summary>
    /// One control is built on a dedicated STA thread that runs a message loop, and every Reader
    /// call is marshalled through its Invoke. It is static, so all Run instances share that thread,
    /// and the assembly attribute keeps tests from running in parallel.
    /// </summary>
    static readonly Control ui = Start();
    readonly Process site;
    public readonly Reader Reader;

    /// <summary>
    /// Picks two free ports, starts the stub site on them, and waits for the stub's first output
    /// line. It then maps the site host names to those ports and builds a shown Reader on the UI
    /// thread.
    /// </summary>
    public Run(bool main = true, bool down = false, bool address = true)
    {
        int m = Free(), a = Free();
        // A process of its own, as the README starts it: Mono's HttpListener accepts nothing inside
        // the test host.
        site = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Site.exe")}\" {(main ? m : 0)} {(address ? a : 0)}{(down ? " --down" : "")}") { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the stub writes one line, so the reader is built only after that point; a
        // stub that prints nothing stalls the constructor here.
        site.StandardOutput.ReadLine();
        // Three host names go to the main stub's port and one to the address stub's port. When
        // main or address is false, the stub is passed 0 for that port, but this mapping still
        // names the port picked above.
        Environment.SetEnvironmentVariable("WEBVIEW2_HOSTS", $"selrorel.com=127.0.0.1:{m} www.selrorel.com=127.0.0.1:{m} wpa.qq.com=127.0.0.1:{m} cyvatia.com=127.0.0.1:{a}");
        // A new GUID-named folder under the temp directory gives each run its own profile
        // location.
        Reader = On(() => { var r = new Reader(Path.Combine(Path.GetTempPath(), "acg-light-tests", Guid.NewGuid().ToString("N"))); r.Show(); return r; });
    }

    /// <summary>
    /// Forcing the handle before signalling matters, because Invoke on a control without a handle
    /// throws. The ready event keeps Start from returning before that. IsBackground lets the test
    /// process exit while Application.Run is still looping.
    /// </summary>
    static Control Start()
    {
        Control? made = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { made = new Control(); made.CreateControl(); _ = made.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return made!;
    }

    static int Free()
    {
        // Binding port 0 lets the OS choose a free port; stopping the listener in finally frees it
        // for the stub even if reading the endpoint throws.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>
    /// Invoke blocks until the delegate has run on the UI thread and returns its result, so
    /// exceptions from reader code surface in the test.
    /// </summary>
    public T On<T>(Func<T> f) => (T)ui.Invoke(f);
    public void Do(Action a) => ui.Invoke(a);
    /// <summary>
    /// Polls the condition on the UI thread every 40 ms for up to 20 seconds. A timeout names the
    /// step with the current source and window text. After success it waits 150 ms more before
    /// returning.
    /// </summary>
    public void Until(Func<bool> done, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !On(done);)
            if (DateTime.UtcNow > end) throw new TimeoutException(what + "; at " + Source + " — " + Reader.Text);
            else Thread.Sleep(40);
        Thread.Sleep(150);
    }

    /// <summary>
    /// Whichever view the reader currently shows; tests compare it with an earlier value to tell
    /// the main view from the address-page view.
    /// </summary>
    public WebView2 Web => On(() => Reader.VisibleWeb!);
    public string Source => On(() => Reader.VisibleWeb?.CoreWebView2?.Source ?? "");
    public T[] All<T>() => On(() => Below(Reader).OfType<T>().ToArray());
    /// <summary>
    /// Depth-first list of every descendant, each control placed before its own children.
    /// </summary>
    static Control[] Below(Control c) => c.Controls.Cast<Control>().SelectMany(k => Below(k).Prepend(k)).ToArray();
    /// <summary>
    /// Single throws when no tile, or more than one, has that accessible name.
    /// </summary>
    public Tile Tile(string hint) => All<Tile>().Single(t => t.AccessibleName == hint);
    public void Click(Control c) => Raise(c, "OnClick", EventArgs.Empty);
    /// <summary>
    /// Finds the protected handler whose parameter type is exactly the argument's runtime type,
    /// such as KeyEventArgs for OnKeyDown or EventArgs for OnClick, and calls it on the UI thread.
    /// </summary>
    public void Raise(Control c, string handler, EventArgs e) =>
        Do(() => c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(c, [e]));
    /// <summary>
    /// Sends the key through the reader's command-key processing with a default Message, the way a
    /// shortcut would arrive.
    /// </summary>
    public void Key(Keys key) => Do(() =>
        typeof(Reader).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Reader, [new Message(), key]));
    /// <summary>The user's click on the page's link to href, in the view's list.</summary>
    public void Link(string href)
    {
        // The link list is the ListBox parented to the visible view. Each item ends with a space
        // and the link's href. If no item matches, FindIndex gives -1 and the selection is cleared
        // before the click.
        var list = All<ListBox>().Single(l => l.Parent == Web);
        Do(() => list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(i => i.EndsWith(" " + href)));
        Click(list);
    }
    /// <summary>
    /// ExecuteScriptAsync returns JSON, so string results come back quoted, as in "\"changed\"".
    /// </summary>
    public string Script(string js) => On(() => Reader.VisibleWeb!.CoreWebView2.ExecuteScriptAsync(js).Result);
    /// <summary>
    /// The message text is the one fill-docked label that is not inside the view.
    /// </summary>
    public string Shown => On(() => All<Label>().Single(l => l.Dock == DockStyle.Fill && l.Parent != Web).Text);

    public void Dispose()
    {
        // Closes every open form, including any download list, on the UI thread before the stub
        // process is killed.
        Do(() => { foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); });
        if (!site.HasExited) site.Kill();
        site.Dispose();
    }
}

public class ReaderTests
{
    const string Home = "https://selrorel.com/", AddressPage = "https://cyvatia.com/";

    [Fact]
    public void StartBuildsTheWindowAndLoadsHome()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        // Counts tiles with a route that is neither empty nor "support".
        Assert.Equal(13, r.All<Tile>().Count(t => t.Route is not "" and not "support"));
        foreach (var hint in new[] { "后退  Alt + ←", "前进  Alt + →", "刷新  F5", "本机下载", "浏览器打开公开页面", "登录 / 个人中心", "搜索", "返回主站首页" })
            Assert.NotNull(r.Tile(hint));
        Assert.Contains(r.All<Label>(), l => l.Text == "发现");
        Assert.Contains(r.All<Label>(), l => l.Text == "我的");
    }

    [Fact]
    public void TestProfileArgumentPlacesTheProfileUnderTests()
    {
        var name = "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ACG-Light", "Tests", name, "Main");
        // Both hosts point at loopback port 1; the test only watches for the profile folder to
        // appear.
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ACGLight.exe")}\" --test-profile={name}")
        { UseShellExecute = false, RedirectStandardError = true, Environment = { ["WEBVIEW2_HOSTS"] = "selrorel.com=127.0.0.1:1 cyvatia.com=127.0.0.1:1" } });
        // Waits up to 300 × 100 ms = 30 seconds. If the program has already exited, its standard
        // error becomes the failure; otherwise it is killed.
        try { for (int i = 0; i < 300 && !Directory.Exists(folder); i++) Thread.Sleep(100); }
        finally { if (!p.HasExited) p.Kill(); else throw new Exception(p.StandardError.ReadToEnd()); }
        Assert.True(Directory.Exists(folder));
        // Removes the whole named test folder, the parent of Main.
        Directory.Delete(Path.GetDirectoryName(folder), true);
    }

    [Fact]
    public void SidebarLinksOpenTheirRoutesAndFollowThePage()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var daily = r.Tile("每日一图");
        r.Click(daily);
        r.Until(() => r.Source == Home + "meiriyitu", "section loads");
        // The clicked section tile becomes active and the home tile does not; following a link
        // inside the section then clears it.
        Assert.True(daily.Active);
        Assert.False(r.Tile("推荐首页").Active);
        r.Link(Home + "1.html");
        r.Until(() => r.Source == Home + "1.html", "post loads");
        Assert.False(daily.Active);
        r.Click(r.Tile("返回主站首页"));
        r.Until(() => r.Source == Home, "home tile opens home");
        Assert.True(r.Tile("推荐首页").Active);
        Assert.Equal("selrorel.com", r.Tile("返回主站首页").Text);
    }

    [Fact]
    public void SearchOpensResultsThenCoolsDown()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var box = r.All<TextBox>().Single();
        var submit = r.Tile("搜索");
        // A query of only spaces must not navigate; after 300 ms the source is still home.
        r.Do(() => box.Text = "   ");
        r.Click(submit);
        Thread.Sleep(300);
        Assert.Equal(Home, r.Source);
        r.Do(() => box.Text = " 猫 耳 ");
        r.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
        // The outer spaces of the query are trimmed and the inner one is encoded as %20.
        r.Until(() => r.Source == Home + "?s=%E7%8C%AB%20%E8%80%B3", "results load");
        Assert.False(r.Tile("推荐首页").Active);
        Assert.False(r.On(() => submit.Enabled));
        // During the cooldown the button is disabled and shows the seconds left, either 30s or 29s
        // depending on timing. The second search therefore leaves the earlier results in place.
        Assert.Matches("^(30|29)s$", r.On(() => submit.Text));
        r.Do(() => box.Text = "狗");
        r.Click(submit);
        Thread.Sleep(300);
        Assert.EndsWith("%E8%80%B3", r.Source);
    }

    [Fact]
    public void BackForwardAndReloadFollowTheHistory()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var back = r.Tile("后退  Alt + ←");
        var forward = r.Tile("前进  Alt + →");
        Assert.False(r.On(() => back.Enabled));
        r.Reader.Go("/bizhituku");
        r.Until(() => r.Source == Home + "bizhituku" && back.Enabled, "section loads");
        r.Key(Keys.Alt | Keys.Left);
        r.Until(() => r.Source == Home && forward.Enabled, "back to home");
        r.Click(forward);
        r.Until(() => r.Source == Home + "bizhituku", "forward again");
        // The mouse's first side button on the view acts as back.
        r.Raise(r.Web, "OnMouseDown", new MouseEventArgs(MouseButtons.XButton1, 1, 0, 0, 0));
        r.Until(() => r.Source == Home, "side button goes back");
        // The changed title marks the loaded page; a reload is detected when the server's title
        // comes back.
        r.Do(() => r.Web.CoreWebView2.ExecuteScriptAsync("document.title='changed'"));
        r.Key(Keys.F5);
        r.Until(() => r.Script("document.title") != "\"changed\"", "reload");
        Assert.Equal(Home, r.Source);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FailingMainSiteFallsBackToTheAddressPage(bool answers503)
    {
        // Covers a main stub that answers 503 and a main host with no stub started at all.
        using var r = answers503 ? new Run(down: true) : new Run(main: false);
        r.Until(() => r.Source == AddressPage, "address page opens");
        Assert.Contains("地址发布页", r.Reader.Text);
        // Account pages never fall back: the failed page stays in the main view.
        r.Reader.Go("/user/fav");
        r.Until(() => r.Source == Home + "user/fav", "account page stays");
        // The extra wait confirms that no late fallback replaces the account page.
        Thread.Sleep(500);
        Assert.Equal(Home + "user/fav", r.Source);
    }

    [Fact]
    public void BothSitesDownLeavesTheMessage()
    {
        using var r = new Run(main: false, address: false);
        // With neither stub started, only the message label is left to show the failure.
        r.Until(() => r.Shown.StartsWith("主站和地址发布页暂时无法访问"), "message shows");
    }

    [Fact]
    public void AddressPageViewKeepsToItsRules()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var main = r.Web;
        // The main view's address-page link switches to the private view.
        r.Link(AddressPage);
        r.Until(() => r.Source == AddressPage && r.Web != main, "address view opens");
        Assert.True(r.On(() => r.Tile("后退  Alt + ←").Enabled));
        // The address view has no history yet, so back switches to the main view at home.
        r.Key(Keys.Alt | Keys.Left);
        r.Until(() => r.Web == main && r.Source == Home, "back without history returns home");
        r.Link(AddressPage);
        r.Until(() => r.Source == AddressPage && r.Web != main, "address view again");
        // This link is clicked without waiting on it; only the plain frame link is awaited
        // afterwards.
        r.Link(AddressPage + "?from=reader");
        r.Link(AddressPage + "frame");
        r.Until(() => r.Source == AddressPage + "frame", "plain address-page link loads");
        r.Script("document.title='changed'");
        r.Key(Keys.F5);
        r.Until(() => r.Script("document.title") != "\"changed\"", "reload");
        Assert.Equal(AddressPage + "frame", r.Source);
        // Now that the address view has history, back stays inside that view.
        r.Key(Keys.Alt | Keys.Left);
        r.Until(() => r.Source == AddressPage, "back with history stays in the view");
        // A main-site link from the address view returns to the main view.
        r.Link(Home);
        r.Until(() => r.Web == main && r.Source == Home, "main-site link returns home");
    }

    [Fact]
    public void MainViewRefusesHttpDeniesPermissionsAndLoadsSitePopupsInPlace()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        // The http link is clicked first; the source check after the permission step shows it did
        // not navigate.
        r.Script("document.querySelector('a[href^=\"http:\"]').click()");
        r.Script("document.getElementById('notify').click()");
        // The stub page sets its title to "denied" once its permission request is refused.
        r.Until(() => r.Script("document.title") == "\"denied\"", "permission denied");
        Assert.Equal(Home, r.Source);
        r.Script("window.open('/1.html')");
        r.Until(() => r.Source == Home + "1.html", "popup loads in place");
        // Only one form is open, so window.open created no new window.
        Assert.Equal(1, r.On(() => Application.OpenForms.Count));
    }

    [Fact]
    public void AccountTileFollowsSignInAndResumesTheDetour()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var account = r.Tile("登录 / 个人中心");
        // Signed out, the account tile reads 登录; once signed in it reads 个人中心 and opens the user
        // page.
        Assert.Equal("登录", r.On(() => account.Text));
        r.Click(account);
        r.Until(() => r.Source == Home + "login", "login opens");
        r.Click(r.Tile("我的收藏"));
        // Opening a route while signed out goes through login and leaves history behind, so
        // CanGoBack becomes true.
        r.Until(() => r.Source == Home + "login" && r.Web.CoreWebView2.CanGoBack, "detour through login");
        // The signin=1 link signs in on the stub, after which the reader resumes the route it was
        // sent to before login.
        r.Link(Home + "login?signin=1");
        r.Until(() => r.Source == Home + "user/fav", "route resumed after sign-in");
        r.Until(() => account.Text == "个人中心", "signed in");
        r.Click(account);
        r.Until(() => r.Source == Home + "user/", "account opens the user page");
    }

    [Fact]
    public void ContactTileClicksTheSiteContactLink()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var support = r.Tile("联系网站客服");
        // The contact tile appears only after the page has loaded, and it is hidden again on the
        // contact page.
        r.Until(() => support.Visible, "contact tile shows");
        r.Click(support);
        r.Until(() => r.Source.StartsWith("https://wpa.qq.com/msgrd"), "contact link opens in place");
        Assert.False(r.On(() => support.Visible));
    }

    [Fact]
    public void OpenInBrowserIsEnabledOnlyWhereThereIsAPublicAddress()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var browser = r.Tile("浏览器打开公开页面");
        Assert.True(r.On(() => browser.Enabled));
        // The button is enabled on the main site and disabled once the view shows the popup host.
        r.Script("window.open('https://wpa.qq.com/x')");
        r.Until(() => r.Source == "https://wpa.qq.com/x", "sign-in popup loads in place");
        Assert.False(r.On(() => browser.Enabled));
    }

    [Fact]
    public void DownloadsAreSavedAndListed()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "pack.zip");
        // One second of slack allows for coarse file timestamps.
        var before = DateTime.UtcNow.AddSeconds(-1);
        r.Link(Home + "files/pack.zip");
        r.Until(() => File.Exists(file) && File.GetLastWriteTimeUtc(file) > before, "file saved");
        // The download leaves the view on the page it started from.
        Assert.Equal(Home, r.Source);
        r.Click(r.Tile("本机下载"));
        r.Until(() => Application.OpenForms.Count == 2, "download list opens");
        // The second open form is the download list; its single ListBox holds the full saved path.
        Assert.Contains(file, r.On(() => Application.OpenForms[1].Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray()));
    }

    [Fact]
    public void FullscreenHidesTheChromeAndRestoresIt()
    {
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        var back = r.Tile("后退  Alt + ←");
        // The page's fullscreen request hides the chrome, tested through the back tile, and
        // removes the window border.
        r.Script("document.getElementById('fullscreen').click()");
        r.Until(() => !back.Visible, "fullscreen");
        // Without a window manager Xvfb keeps the window's size, so only the border tells.
        Assert.Equal(FormBorderStyle.None, r.On(() => r.Reader.FormBorderStyle));
        r.Script("document.exitFullscreen()");
        r.Until(() => r.Reader.FormBorderStyle == FormBorderStyle.Sizable && back.Visible, "restored");
        Assert.Equal(FormWindowState.Normal, r.On(() => r.Reader.WindowState));
    }

    [Fact]
    public void StyleSheetIsAddedToMainSitePagesOnly()
    {
        // True when any style element's text begins with the reader's header rule.
        const string styled = "[...document.querySelectorAll('style')].some(s=>s.textContent.startsWith('header.site-header'))";
        using var r = new Run();
        r.Until(() => r.Source == Home, "home loads");
        Assert.Equal("true", r.Script(styled));
        // Paths starting with wp- are loaded without the style sheet.
        r.Reader.Go("/wp-admin/x");
        r.Until(() => r.Source == Home + "wp-admin/x", "wp- page loads");
        Assert.Equal("false", r.Script(styled));
    }

    [Fact]
    public void ResizingRearrangesTheControls()
    {
        using var r = new Run();
        var field = r.On(() => r.All<TextBox>().Single().Parent!);
        // P converts 96-DPI design sizes to device pixels, so the expected layout holds at any
        // scaling.
        var ratio = r.On(() => { using var g = r.Reader.CreateGraphics(); return g.DpiX / 96f; });
        int P(int n) => (int)Math.Round(n * ratio);
        foreach (var width in new[] { P(900), P(1200), P(1800) })
        {
            r.Do(() => r.Reader.ClientSize = new System.Drawing.Size(width, P(800)));
            // At ratio 1 and width 900, bar = 900 − 194 − 1 = 705. The field is then max(150,
            // min(520, 315)) = 315 and the account tile sits at 705 − 127 = 578. At widths 1200
            // and 1800 the field is capped at 520.
            int bar = width - P(194) - 1;
            Assert.Equal(Math.Max(P(150), Math.Min(P(520), bar - P(390))), r.On(() => field.Width));
            Assert.Equal(bar - P(127), r.Tile("登录 / 个人中心").Left);
        }
    }
}
