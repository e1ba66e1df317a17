/*
 * Runs a desktop window that shows the main site in one WebView2 and, when that fails, a backup
 * address page in a second, private WebView2, surrounded by a sidebar, toolbar and search box
 * built from Tile controls. Start builds the primary view once the form is shown, then loads
 * whatever Go queued. Every later trip to the main site goes through Go, which makes the primary
 * view current. Each view's handlers act only while that view is current and the navigation id
 * still matches, and they defer switches and external launches through Later. Arrange lays out all
 * controls from DPI-scaled base sizes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ACGLight;

internal sealed class Reader : Form
{
    const string contactLink = "[...document.querySelectorAll('.rollbar .actions a[href]')].find(a=>a.textContent.includes('客服')&&/^https?:$/.test(a.protocol))";
    /// <summary>
    /// Injected before each document in the primary view. It returns early inside frames, on
    /// origins other than the two main-site origins, and on paths starting with wp-, oauth, pay or
    /// checkout. Otherwise it appends a style sheet that hides the site's own header, navigation
    /// and side bar and widens the content. If the head element does not exist yet, it waits once
    /// for DOMContentLoaded.
    /// </summary>
    const string integration = """
        (()=>{
          if(self!==top||!['https://selrorel.com','https://www.selrorel.com'].includes(location.origin)||
             /^\/(wp-|oauth|pay|checkout)/.test(location.pathname))return;
          let add=()=>{
            let s=document.createElement('style');
            s.textContent='header.site-header,.header-gap,.m-navbar,.rollbar{display:none!important}body{padding-top:0!important}.home-search-box .search-warp form,.home-search-box .search-desc{display:none!important}.home-search-box .search-warp{padding-top:34px!important;padding-bottom:34px!important}.home-search-box .search-title{font-size:22px!important;margin-bottom:14px!important}.home-search-box .search-hots{margin:0!important}.home-search-box{min-height:0!important}.home-widget{margin-bottom:20px!important}.container{max-width:100%!important;padding-left:22px!important;padding-right:22px!important}';
            document.head.appendChild(s);
          };
          if(document.head)add();else document.addEventListener('DOMContentLoaded',add,{once:true});
        })();
        """;
    /// <summary>
    /// Root folder for the WebView2 user data. Main and AddressPage subfolders keep the two views'
    /// data apart.
    /// </summary>
    readonly string profile;
    /// <summary>
    /// DPI X divided by 96. P, Face and Place multiply base pixel sizes by it.
    /// </summary>
    readonly float ratio;
    bool fullscreen, openingBackup, authenticated;
    FormWindowState savedState;
    /// <summary>
    /// queued holds the last path given to Go so Start can load it once the primary view exists.
    /// accountPage is the pending account route that a login detour should return to.
    /// </summary>
    string queued = "/", accountPage = "";
    /// <summary>
    /// Set when the main site lands on /login while an account route is pending. It lets the next
    /// signed-in landing on /user or the root resume that route.
    /// </summary>
    bool awaitingLogin;
    readonly Panel bar = new(), side = new(), navigation = new(), stage = new(), field = new();
    readonly TextBox search = new();
    readonly ToolTip tip = new();
    readonly List<Tile> links = [];
    readonly System.Windows.Forms.Timer tick = new() { Interval = 500 };
    readonly Label feedback = new();
    Tile back = null!, forward = null!, reload = null!, browser = null!, downloads = null!, account = null!, submit = null!, home = null!, support = null!;
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint SendMessage(nint h, int m, nint w, string s);
    WebView2? primary, alternate, current;
    internal WebView2? VisibleWeb => current;
    /// <summary>
    /// Millisecond deadline, on the Clock scale, before which Search refuses a new query.
    /// </summary>
    long searchAfter;
    /// <summary>
    /// Layout cursor for the sidebar. Group and Link place each item at this y offset and then
    /// advance it.
    /// </summary>
    int navY;

    /// <summary>
    /// Clicks the site's contact link, using the same selector as the contact check in
    /// NavigationCompleted. It only runs while the primary view is showing a main-site page.
    /// </summary>
    async void Contact()
    {
        if (current is null || !ReferenceEquals(current, primary) || !Policy.Site(Policy.Web(current.CoreWebView2.Source))) return;
        // The origin is checked again inside the page, because the page may have changed since
        // Source was read. Script failures are swallowed because there is nothing to recover.
        try { await current.CoreWebView2.ExecuteScriptAsync("(()=>{if(['https://selrorel.com','https://www.selrorel.com'].includes(location.origin)){const a=" + contactLink + ";if(a)a.click();}})()"); }
        catch (InvalidOperationException) { } catch (COMException) { }
    }

    /// <summary>
    /// Runs from the Shown handler, so the form handle already exists when Go and Later need it.
    /// </summary>
    async Task Start()
    {
        try
        {
            primary = await MakeWeb(false);
            // Loads the path queued by any Go call made before the view was ready, which is "/" by
            // default.
            if (!IsDisposed) Go(queued);
        }
        catch (Exception ex)
        {
            // Creation can fail after the form is closed. In that case no dialog is shown.
            if (IsDisposed) return;
            feedback.Text = "浏览器组件无法启动。请检查 WebView2 运行时及本地目录权限。";
            if (MessageBox.Show(this, feedback.Text + "\r\n" + ex.Message + "\r\n是否打开 Microsoft 官方下载页？", "ACG轻阅", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                External("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
    }

    /// <summary>
    /// Builds one WebView2, hidden until Switch shows it. Every handler closes over this view and
    /// its local navigation state, so the primary and backup views never share lastId, target or
    /// allowFallback. The backup view runs in private mode with its own data folder.
    /// </summary>
    async Task<WebView2> MakeWeb(bool backup)
    {
        var web = new WebView2 { CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(profile, backup ? "AddressPage" : "Main"), IsInPrivateModeEnabled = backup }, Dock = DockStyle.Fill, Visible = false, AllowExternalDrop = false };
        stage.Controls.Add(web);
        // A view that fails to start leaves the stage again, so each retry doesn't add another.
        try { await web.EnsureCoreWebView2Async(); }
        catch (Exception) { stage.Controls.Remove(web); web.Dispose(); throw; }
        var c = web.CoreWebView2;
        // Chained assignment: all five settings become false.
        c.Settings.AreHostObjectsAllowed = c.Settings.IsWebMessageEnabled = c.Settings.AreDevToolsEnabled = c.Settings.IsGeneralAutofillEnabled = c.Settings.IsPasswordAutosaveEnabled = false;
        // Every permission request from page content is denied.
        c.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
        c.ContainsFullScreenElementChanged += (s, e) => { if (ReferenceEquals(current, web)) Full(c.ContainsFullScreenElement); };
        // Only the primary view gets the style-injection script.
        if (!backup)
            await c.AddScriptToExecuteOnDocumentCreatedAsync(integration);
        // lastId is the navigation currently tracked, and target is its URI. allowFallback says
        // whether a failure of that navigation may switch to the backup page.
        ulong lastId = 0;
        string target = "";
        bool allowFallback = false;
        // Intercepts only document requests, meaning page and frame loads, not images or scripts.
        c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document);
        c.WebResourceRequested += (s, e) =>
        {
            var r = e.Request;
            var u = Policy.Web(r.Uri);
            if (backup)
            {
                // In the backup view, any document request that Policy.AllowedAddressPage rejects
                // gets a 403 answer without reaching the network.
                if (!Policy.AllowedAddressPage(r.Method, r.Uri))
                    e.Response = c.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store");
            }
            else
            {
                // The main window contains only primary navigations.  Resources
                // loaded by ordinary pages may use other HTTPS origins, but the
                // explicit address-page product must stay in its dedicated
                // in-memory WebView profile.
                if (Policy.Alternate(u))
                    e.Response = c.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "Cache-Control: no-store");
                else if (r.Method != "GET" && r.Uri == target)
                    allowFallback = false;
            }
        };
        // The backup view cancels every frame navigation.
        if (backup) c.FrameNavigationStarting += (s, e) => e.Cancel = true;
        c.HistoryChanged += (s, e) => { if (ReferenceEquals(current, web)) UpdateControls(); };
        c.NavigationStarting += (s, e) =>
        {
            var u = Policy.Web(e.Uri);
            // A navigation in a view that is not current, or to a URI Policy.Web rejects, is
            // always cancelled.
            if (!ReferenceEquals(current, web) || u is null) { e.Cancel = true; return; }
            if (backup)
            {
                // In the backup view, a blocked main-site link returns to the main home page. A
                // blocked user click to some other, non-alternate site opens in the system
                // browser.
                if (!Policy.AllowedAddressPage("GET", e.Uri)) { e.Cancel = true; if (Policy.Site(u)) Later(() => Go("/")); else if (e.IsUserInitiated && !Policy.Alternate(u)) Later(() => External(u.AbsoluteUri)); return; }
            }
            else if (Policy.Alternate(u))
            {
                // The main view never loads the alternate address itself. It switches to the
                // backup view instead.
                e.Cancel = true; Later(OpenBackup); return;
            }
            // Plain http pages are never loaded inside the app. Only a user click sends them to
            // the system browser.
            if (u.Scheme == "http")
            {
                e.Cancel = true;
                if (e.IsUserInitiated) Later(() => External(u.AbsoluteUri));
                return;
            }
            // Only a new navigation id re-arms the fallback, so a redirect that keeps the same id
            // keeps the flag as it was.
            if (lastId != e.NavigationId) allowFallback = true;
            support.Visible = false;
            target = e.Uri;
            lastId = e.NavigationId;
            SetLocation(u);
        };
        c.NavigationCompleted += async (s, e) =>
        {
            // Ignores completions from a view that is no longer current or from a navigation that
            // a newer one has replaced.
            if (IsDisposed || !ReferenceEquals(current, web) || lastId != e.NavigationId) return;
            var address = Policy.Web(target);
            // A non-empty result from Policy.Fallback, given the status code and error name, means
            // the main site counts as unreachable.
            if (!backup && allowFallback && Policy.Fallback(target, e.HttpStatusCode, e.WebErrorStatus.ToString()) != "")
            { OpenBackup(); return; }
            // Any failure or status of 400 or above in the backup view leaves the message on
            // screen instead of the page.
            if (backup && (!e.IsSuccess || e.HttpStatusCode >= 400))
            {
                feedback.Text = "主站和地址发布页暂时无法访问。\r\n请检查网络，点击左下角「返回主站」重试。";
                feedback.BringToFront();
                return;
            }
            UpdateControls();
            // The sign-in and contact checks run only for successful main-site pages.
            if (!e.IsSuccess || !Policy.Site(address)) return;
            // Captured before each await, so a result that arrives after a newer navigation is
            // dropped.
            var marker = lastId;
            // The page counts as signed in if a header avatar, a display name, a body.logged-in
            // class, or a positive zb.current_user_id is present.
            const string check = "!!(document.querySelector('header.site-header .avatar-warp,header.site-header .display-name,body.logged-in') || Number(window.zb&&window.zb.current_user_id)>0)";
            try
            {
                var result = await c.ExecuteScriptAsync(check);
                if (IsDisposed || !ReferenceEquals(current, web) || marker != lastId) return;
                authenticated = result == "true";
                account.Text = authenticated ? "个人中心" : "登录";
                var page = address.AbsolutePath.TrimEnd('/');
                // Some login flows restore the page the reader was trying to
                // reach by a fresh navigation. While the originating account
                // request is still pending, treat a return to the login page as
                // expected but never as evidence that the user stayed signed out.
                if (accountPage != "" && page == "/login") awaitingLogin = true;
                // Reaching the pending account page itself ends the detour.
                if (accountPage != "" && page == accountPage) { accountPage = ""; awaitingLogin = false; }
                // Example: Go("/user/fav") sets accountPage. The site sends the reader to /login,
                // which sets awaitingLogin. After signing in, the site lands on /user while the
                // check reports true, so /user/fav is opened next.
                if (awaitingLogin && authenticated && accountPage != "" && page is "/user" or "")
                {
                    var next = accountPage; accountPage = ""; awaitingLogin = false;
                    // Deferred, and skipped if a newer navigation or view took over in the
                    // meantime.
                    Later(() => { if (ReferenceEquals(current, web) && lastId == marker) Go(next); });
                    return;
                }
                const string contact = "!!(" + contactLink + ")";
                var hasContact = await c.ExecuteScriptAsync(contact);
                // The contact tile appears only when the page has an http or https contact link.
                if (!IsDisposed && ReferenceEquals(current, web) && marker == lastId) support.Visible = hasContact == "true";
            }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        };
        c.NewWindowRequested += (s, e) =>
        {
            // No popup window is ever created. Each request is either loaded in place, sent to the
            // system browser, or dropped.
            e.Handled = true;
            var u = Policy.Web(e.Uri);
            if (!ReferenceEquals(current, web) || u is null) return;
            if (backup && Policy.Site(u)) { Later(() => Go("/")); return; }
            if (Policy.Alternate(u))
            {
                if (!backup) Later(OpenBackup);
                else if (Policy.AllowedAddressPage("GET", u.AbsoluteUri)) Later(() => { if (ReferenceEquals(current, web)) c.Navigate(u.AbsoluteUri); });
                return;
            }
            // The main view loads main-site and Policy.Auth popups in place.
            if (!backup && (Policy.Site(u) || Policy.Auth(u))) { Later(() => { if (ReferenceEquals(current, web)) c.Navigate(u.AbsoluteUri); }); return; }
            // Any other popup goes to the system browser only if the user clicked, or if the main
            // view is on a main-site page.
            if (e.IsUserInitiated || (!backup && Policy.Site(Policy.Web(c.Source)))) Later(() => External(u.AbsoluteUri));
        };
        // The mouse's side buttons act as back and forward.
        web.MouseDown += (s, e) => { if (e.Button == MouseButtons.XButton1) Back(); if (e.Button == MouseButtons.XButton2) Forward(); };
        return web;
    }
    /// <summary>
    /// Posts the action to the UI message loop, so it runs after the current WebView2 event handler
    /// returns. It is dropped if the form has closed by then or its handle is missing.
    /// </summary>
    void Later(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() => { if (!IsDisposed) action(); });
    }
    /// <summary>
    /// Sets the title, the home tile text and the highlighted sidebar link for the address being
    /// loaded.
    /// </summary>
    void SetLocation(Uri u)
    {
        bool site = Policy.Site(u);
        Text = site ? "ACG轻阅"
            : Policy.Alternate(u) ? "ACG轻阅  ·  地址发布页  ·  cyvatia.com"
            : "外部网站  ·  " + u.IdnHost + "  |  ACG轻阅";
        home.Text = site ? "selrorel.com" : "返回主站";
        foreach (var t in links)
        {
            // Both paths are compared with trailing slashes trimmed. For example, route "/user/"
            // matches path "/user", and "/" matches the bare root. The home link stays unlit on
            // search results, whose query contains "s=".
            t.Active = site && u.AbsolutePath.TrimEnd('/') == t.Route.TrimEnd('/') &&
                (t.Route != "/" || !u.Query.Contains("s="));
            t.Invalidate();
        }
        browser.Enabled = Policy.PublicAddress(u) is not null;
    }
    void UpdateControls()
    {
        var c = current?.CoreWebView2;
        // Back stays enabled in the backup view even without history, because Back then returns to
        // the main site.
        back.Enabled = c is not null && (c.CanGoBack || ReferenceEquals(current, alternate));
        forward.Enabled = c is not null && c.CanGoForward;
        reload.Enabled = downloads.Enabled = c is not null;
        var u = c is null ? null : Policy.Web(c.Source);
        browser.Enabled = Policy.PublicAddress(u) is not null;
        if (u is not null) SetLocation(u);
    }
    /// <summary>
    /// Leaves fullscreen first, then stops and hides the previous view so only one view loads and
    /// shows at a time.
    /// </summary>
    void Switch(WebView2 web)
    {
        Full(false);
        if (current is not null && !ReferenceEquals(current, web))
        {
            current.CoreWebView2.Stop();
            current.Visible = false;
        }
        current = web;
        web.Visible = true;
        web.BringToFront();
        UpdateControls();
    }
    internal void Go(string path)
    {
        // Resetting openingBackup makes a pending OpenBackup give up after its await instead of
        // replacing this navigation.
        queued = path;
        openingBackup = awaitingLogin = false;
        // Only these four routes are resumed after a login detour. Any other path clears the
        // pending route.
        accountPage = path is "/user/fav" or "/user/down" or "/user/order" or "/user/coin" ? path : "";
        if (primary is null) return;
        Switch(primary);
        // The leading slash is trimmed before appending to the site root. For example, "/?s=abc"
        // becomes the root followed by "?s=abc".
        primary.CoreWebView2.Navigate(Policy.Main + path.TrimStart('/'));
    }
    async void OpenBackup()
    {
        // Repeated failures while the backup view is being created or already showing do nothing.
        if (openingBackup || ReferenceEquals(current, alternate)) return;
        openingBackup = true;
        feedback.Text = "主站暂时无法连接，正在打开地址发布页…";
        feedback.BringToFront();
        try
        {
            // The backup view is created once and reused afterwards.
            alternate ??= await MakeWeb(true);
            // Go may have run during the await and cleared openingBackup. In that case the main
            // site wins.
            if (!openingBackup || IsDisposed) return;
            Switch(alternate);
            alternate.CoreWebView2.Navigate(Policy.Backup);
        }
        catch (Exception)
        {
            if (openingBackup && !IsDisposed) feedback.Text = "地址发布页无法打开，请检查网络后点击左下角返回主站。";
        }
        finally { openingBackup = false; }
    }
    void Back()
    {
        // In the backup view, when there is no history, Back returns to the main home page.
        if (current is not null && current.CanGoBack) current.GoBack();
        else if (ReferenceEquals(current, alternate)) Go("/");
    }
    void Forward() { if (current is not null && current.CanGoForward) current.GoForward(); }
    void RefreshPage()
    {
        if (current is not null)
        {
            if (ReferenceEquals(current, alternate))
            {
                // Preserve alternate-site deep links, while still enforcing the
                // exact navigation boundary before loading the current URL.
                current.BringToFront();
                var currentAddress = current.CoreWebView2.Source;
                // Reloads the backup view's current address only if Policy.AllowedAddressPage
                // still accepts it, and otherwise loads the backup root.
                current.CoreWebView2.Navigate(Policy.AllowedAddressPage("GET", currentAddress)
                    ? currentAddress : Policy.Backup);
            }
            else current.Reload();
        }
    }
    void ShowDownloads() { if (current is not null) current.CoreWebView2.OpenDefaultDownloadDialog(); }
    /// <summary>
    /// Opens the Policy.PublicAddress form of the current page. If that is null, External ignores
    /// it.
    /// </summary>
    void OpenPage() { if (current is not null) External(Policy.PublicAddress(Policy.Web(current.CoreWebView2.Source))); }
    void External(string? address)
    {
        // Only addresses that Policy.Web accepts are handed to the shell.
        var u = Policy.Web(address);
        if (u is null) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(this, "请检查系统默认浏览器设置。", "ACG轻阅"); }
    }
    /// <summary>
    /// Toggles fullscreen, which hides the toolbar and sidebar. The window state from before
    /// fullscreen is saved on entry and restored on exit.
    /// </summary>
    void Full(bool on)
    {
        if (fullscreen == on) return;
        fullscreen = on;
        if (on) savedState = WindowState;
        bar.Visible = side.Visible = !on;
        // Going through Normal first makes the next WindowState assignment an actual change, so
        // the window is maximized again with the new border style.
        WindowState = FormWindowState.Normal;
        FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = on ? FormWindowState.Maximized : savedState;
        Arrange();
    }

    [STAThread]
    static void Main(string[] args)
    {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ACG-Light");
        // Exactly one argument of the form --test-profile= followed by 1 to 32 letters, digits,
        // underscores or hyphens places the profile in a Tests subfolder.
        if (args.Length == 1 && System.Text.RegularExpressions.Regex.IsMatch(args[0], """\A--test-profile=[a-zA-Z0-9_-]{1,32}\z"""))
            dir = Path.Combine(dir, "Tests", args[0].Substring("--test-profile=".Length));
        Application.Run(new Reader(dir));
    }

    /// <summary>
    /// Scales a base pixel size. For example, at ratio 1.5, P(194) is 291.
    /// </summary>
    int P(int n) => (int)Math.Round(n * ratio);
    Font Face(int n, bool bold) => new("Microsoft YaHei UI", n * ratio, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    void Place(Control c, int x, int y, int w, int h) => c.SetBounds(P(x), P(y), P(w), P(h));
    Tile Add(Control host, string icon, string text, string hint, Action click)
    {
        var t = new Tile(ratio, icon, text) { AccessibleName = hint };
        t.Click += (_, _) => click();
        host.Controls.Add(t);
        tip.SetToolTip(t, hint);
        return t;
    }
    void LabelAt(Control host, string text, int x, int y, int w, int h, int size, Color ink)
    {
        var label = new Label { Text = text, Font = Face(size, size >= 16), ForeColor = ink, TextAlign = ContentAlignment.MiddleLeft };
        Place(label, x, y, w, h);
        host.Controls.Add(label);
    }
    void Group(string title)
    {
        LabelAt(navigation, title, 27, navY, 144, 32, 12, Color.FromArgb(107, 126, 153));
        navY += 34;
    }
    void Link(string title, string icon, string path)
    {
        // Each link tile navigates with Go and keeps its route so SetLocation can highlight it.
        var t = Add(navigation, icon, title, title, () => Go(path));
        t.Route = path;
        links.Add(t);
        Place(t, 12, navY, 164, 39);
        navY += 42;
    }

    public Reader(string dir)
    {
        profile = dir;
        // Automatic scaling is off because every size is scaled by hand through ratio.
        AutoScaleMode = AutoScaleMode.None;
        using (var g = CreateGraphics()) ratio = g.DpiX / 96f;
        Font = Face(14, false);
        StartPosition = FormStartPosition.CenterScreen;
        const int baseWidth = 194, baseHeight = 68;
        Text = "ACG轻阅";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var display = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Never request a size larger than the usable display.
        MinimumSize = new Size(Math.Min(P(baseWidth + 696), display.Width), Math.Min(P(baseHeight + 502), display.Height));
        // The starting size is 1340 by 878 base pixels, limited to 95% of the working area's width
        // and 94% of its height.
        Size = new Size(Math.Min(P(1340), (int)(display.Width * .95)), Math.Min(P(878), (int)(display.Height * .94)));
        BackColor = Color.FromArgb(225, 233, 245);
        bar.BackColor = side.BackColor = Color.White;
        stage.BackColor = Color.FromArgb(246, 249, 255);
        Controls.AddRange(new Control[] { stage, bar, side });

        var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
        using (var asset = Assembly.GetExecutingAssembly().GetManifestResourceStream("ACGLight.logo.png")!)
        using (var source = Image.FromStream(asset)) logo.Image = new Bitmap(source);
        Place(logo, 23, 16, 38, 38);
        side.Controls.Add(logo);
        logo.Click += (_, _) => Go("/");
        LabelAt(side, "ACG轻阅", 70, 12, 115, 46, 21, Color.FromArgb(24, 56, 103));
        navigation.AutoScroll = true;
        side.Controls.Add(navigation);
        Group("发现");
        Link("推荐首页", "\uE80F", "/");
        Link("每日一图", "\uE91B", "/meiriyitu");
        Link("壁纸图库", "\uE790", "/bizhituku");
        Link("精品图包", "\uEB9F", "/jingpintubao");
        Link("自购资源", "\uE7B8", "/zigouziyuan");
        Link("合集下载", "\uE8B7", "/hejixiazai");
        Link("秀人网系列", "\uE716", "/xiurwxl");
        navY += 10;
        Group("我的");
        Link("个人中心", "\uE77B", "/user/");
        Link("每日签到", "\uE787", "/user/coin");
        Link("我的收藏", "\uE734", "/user/fav");
        Link("下载记录", "\uE896", "/user/down");
        Link("我的订单", "\uE8A1", "/user/order");
        Link("会员中心", "\uE7C1", "/vip-prices/");
        // The home link is lit before the first page loads.
        links[0].Active = true;

        // Hidden until a page shows a contact link. It sits just below the last sidebar link.
        support = Add(navigation, "\uE8F2", "人工客服", "联系网站客服", Contact);
        support.Route = "support";
        support.Visible = false;
        Place(support, 12, navY, 164, 39);
        home = Add(side, "\uE774", "selrorel.com", "返回主站首页", () => Go("/")); home.Font = Face(13, false);
        back = Add(bar, "\uE72B", "", "后退  Alt + ←", Back);
        forward = Add(bar, "\uE72A", "", "前进  Alt + →", Forward);
        reload = Add(bar, "\uE72C", "", "刷新  F5", RefreshPage);
        Place(back, 14, 16, 36, 36); Place(forward, 52, 16, 36, 36); Place(reload, 90, 16, 36, 36);
        downloads = Add(bar, "\uE896", "", "本机下载", ShowDownloads);
        browser = Add(bar, "\uE8A7", "", "浏览器打开公开页面", OpenPage);
        account = Add(bar, "\uE77B", "登录", "登录 / 个人中心", () => Go(authenticated ? "/user/" : "/login")); account.Primary = true;

        bar.Controls.Add(field);
        field.BackColor = Color.FromArgb(241, 246, 253);
        field.Paint += (_, e) =>
        {
            e.Graphics.Clear(bar.BackColor);
            Tile.Fill(e.Graphics, field.ClientRectangle, P(12), field.BackColor);
        };
        search.BorderStyle = BorderStyle.None; search.BackColor = field.BackColor; search.MaxLength = 80;
        // Runs when the handle is created, because the message needs a window handle.
        search.HandleCreated += (_, _) => SendMessage(search.Handle, 0x1501, 1, "搜索站内资源");
        // Enter starts a search. SuppressKeyPress keeps the key out of the text box.
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } };
        field.Controls.Add(search);
        submit = Add(field, "\uE721", "", "搜索", Search);

        feedback.Text = "正在打开 ACG轻阅…"; feedback.TextAlign = ContentAlignment.MiddleCenter;
        feedback.Dock = DockStyle.Fill; feedback.ForeColor = Color.FromArgb(60, 90, 146);
        stage.Controls.Add(feedback);
        tick.Tick += (_, _) => Cooldown();
        Resize += (_, _) => Arrange();
        Arrange();
        UpdateControls();
        // Starting the browser waits until the form is shown.
        Shown += async (_, _) => await Start();
        // Disposes the timer, the tooltip and the logo bitmap copy when the form closes.
        FormClosed += (_, _) => { tick.Dispose(); tip.Dispose(); logo.Image.Dispose(); };
    }
    void Arrange()
    {
        // In fullscreen, the stage fills the whole client area and nothing else is placed.
        if (fullscreen) { stage.Bounds = ClientRectangle; return; }
        int w = ClientSize.Width, h = ClientSize.Height, sideW = P(194), barH = P(68);
        side.SetBounds(0, 0, sideW, h); bar.SetBounds(sideW + 1, 0, w - sideW - 1, barH);
        navigation.SetBounds(0, barH, sideW, h - barH - P(55)); home.SetBounds(P(15), h - P(47), P(162), P(37));
        stage.SetBounds(sideW + 1, barH + 1, w - sideW - 1, h - barH - 1);
        int bw = bar.Width; account.SetBounds(bw - P(127), P(15), P(109), P(38));
        browser.SetBounds(bw - P(175), P(16), P(38), P(36)); downloads.SetBounds(bw - P(216), P(16), P(38), P(36));
        // The search field width is the bar width minus 390 base pixels, kept between 150 and 520.
        // For example, at ratio 1 a 1145-pixel bar gives 520 and a 500-pixel bar gives 150.
        int fieldW = Math.Max(P(150), Math.Min(P(520), bw - P(390)));
        field.SetBounds(P(143), P(13), fieldW, P(42));
        submit.SetBounds(fieldW - P(55), P(3), P(46), P(36));
        search.SetBounds(P(16), (P(42) - search.PreferredHeight) / 2, Math.Max(1, fieldW - P(72)), search.PreferredHeight);
    }
    void Search()
    {
        var text = search.Text.Trim();
        if (primary?.CoreWebView2 is null) return;
        // An empty query, or one made during the cooldown, only puts focus back in the box.
        if (text is "" || Clock() < searchAfter) { search.Focus(); return; }
        // Each accepted search blocks the next one for 30 seconds. The timer refreshes the
        // countdown every 500 ms.
        searchAfter = Clock() + 30000;
        tick.Start(); Cooldown();
        Go("/?s=" + Uri.EscapeDataString(text));
    }
    /// <summary>
    /// Monotonic milliseconds from Stopwatch ticks, unaffected by changes to the wall clock.
    /// </summary>
    static long Clock() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    void Cooldown()
    {
        // Rounds the remaining time up to whole seconds. For example, 29001 ms left shows 30, 1 ms
        // shows 1, and a passed deadline gives 0.
        long left = Math.Max(0, (searchAfter - Clock() + 999) / 1000);
        submit.Enabled = left == 0; submit.Glyph = left == 0 ? "\uE721" : ""; submit.Invalidate();
        // At zero, the timer stops and the search tile gets its glyph back with no countdown text.
        if (left == 0) tick.Stop();
        SendMessage(search.Handle, 0x1501, 1, left == 0 ? "搜索站内资源" : "请稍候再搜索");
        submit.Text = left == 0 ? "" : left + "s";
    }
    protected override bool ProcessCmdKey(ref Message m, Keys key)
    {
        switch (key)
        {
            // Handled shortcuts return true so they are not processed further.
            case Keys.Control | Keys.K: search.Focus(); search.SelectAll(); return true;
            case Keys.Alt | Keys.Left: Back(); return true;
            case Keys.Alt | Keys.Right: Forward(); return true;
            case Keys.F5: RefreshPage(); return true;
        }
        return base.ProcessCmdKey(ref m, key);
    }
}
