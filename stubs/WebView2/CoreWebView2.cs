/*
 * Stand-in for the WebView2 runtime's CoreWebView2 where Edge cannot run. It renders nothing, but
 * does the browser work that the program's handlers rest on: fetches documents over HTTP with
 * their cookies, follows redirects one hop at a time, raises the runtime's events in its order,
 * keeps the history, parses pages with AngleSharp and runs their scripts with AngleSharp.Js, and
 * saves attachments to the Downloads folder. WEBVIEW2_HOSTS ("host=address:port ...") sends a
 * host's requests to http://address:port on this machine.
 */
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Scripting;
using Jint;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    /// <summary>
    /// Runs before the page's own scripts: what AngleSharp.Js lacks (top while parsing, inline
    /// click handlers, fullscreen, popups, notifications) is filled in or reaches the host.
    /// </summary>
    const string bootstrap = """
        (()=>{
          if(typeof top==='undefined')window.top=window;
          document.addEventListener('DOMContentLoaded',()=>{for(const e of document.querySelectorAll('[onclick]'))e.click=new Function(e.getAttribute('onclick'));});
          Object.getPrototypeOf(Object.getPrototypeOf(document.documentElement)).requestFullscreen=function(){__fullscreen(true)};
          document.exitFullscreen=()=>__fullscreen(false);
          window.open=u=>{__open(String(u))};
          window.Notification={requestPermission:()=>Promise.resolve(__permission())};
        })();
        """;
    readonly Dictionary<string, string> hosts = (System.Environment.GetEnvironmentVariable("WEBVIEW2_HOSTS") ?? "")
        .Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('='))
        .Where(p => p.Length == 2).ToDictionary(p => p[0].ToLowerInvariant(), p => p[1]);
    readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
    // Keyed by the page's own address, so that hosts sharing this machine keep their cookies apart.
    readonly CookieContainer cookies = new();
    readonly JsScriptingService js = new();
    readonly IBrowsingContext browsing;
    readonly SynchronizationContext ui;
    readonly List<string> scripts = [], history = [], saved = [];
    int index = -1;
    ulong lastId;
    bool documentFilter, user;
    CancellationTokenSource? loading;
    internal IDocument? Document { get; private set; }
    internal event Action? Changed;

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public bool ContainsFullScreenElement { get; private set; }
    public bool CanGoBack => index > 0;
    public bool CanGoForward => index < history.Count - 1;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting, FrameNavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<object>? HistoryChanged, ContainsFullScreenElementChanged;

    internal CoreWebView2(string folder)
    {
        Directory.CreateDirectory(folder);
        ui = SynchronizationContext.Current ?? new SynchronizationContext();
        js.External["__fullscreen"] = new Action<bool>(on => ui.Post(_ =>
        {
            if (ContainsFullScreenElement == on) return;
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
        }, null));
        js.External["__open"] = new Action<string>(u => Request(u, true));
        // A State left at Default gives "default" with no prompt to the user, where the runtime
        // would show its own permission prompt.
        js.External["__permission"] = new Func<string>(() =>
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { Uri = Source };
            ui.Send(_ => PermissionRequested?.Invoke(this, e), null);
            return e.State == CoreWebView2PermissionState.Allow ? "granted" : e.State == CoreWebView2PermissionState.Deny ? "denied" : "default";
        });
        browsing = BrowsingContext.New(Configuration.Default.With(js).With(new Pages(this)).WithEventLoop());
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { scripts.Add(script); return Task.FromResult(scripts.Count.ToString()); }
    /// <summary>
    /// The uri pattern is ignored and only the context is kept, so every top-level load of any
    /// address raises WebResourceRequested and subresources never do. The runtime matches the
    /// pattern and raises the event for matching subresources too.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => documentFilter |= context is CoreWebView2WebResourceContext.Document or CoreWebView2WebResourceContext.All;
    public void Navigate(string uri) => _ = Load(uri, false, null);
    public void Reload() { if (index >= 0) _ = Load(history[index], false, index); }
    public void GoBack() { if (CanGoBack) _ = Load(history[index - 1], false, index - 1); }
    public void GoForward() { if (CanGoForward) _ = Load(history[index + 1], false, index + 1); }
    public void Stop() => loading?.Cancel();

    /// <summary>
    /// Returns the JSON text of the script's result; undefined and errors give "null".
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script)
    {
        if (Document is null) return Task.FromResult("null");
        var engine = js.GetOrCreateJint(Document);
        try
        {
            var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(engine.Evaluate(script));
            return Task.FromResult(json.IsString() ? json.AsString() : "null");
        }
        catch (Jint.Runtime.JavaScriptException) { return Task.FromResult("null"); }
    }

    /// <summary>
    /// Shows a plain form that lists the files saved since the view was created, where the runtime
    /// opens its own downloads flyout.
    /// </summary>
    public void OpenDefaultDownloadDialog()
    {
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        list.Items.AddRange(saved.ToArray());
        new Form { Text = "下载", Width = 480, Height = 320, Controls = { list } }.Show();
    }

    /// <summary>
    /// A click on the page's link, made by the user through the view's list.
    /// </summary>
    internal void Click(IHtmlElement link)
    {
        user = true;
        try { link.DoClick(); } finally { user = false; }
    }

    /// <summary>
    /// A navigation the page started: a new window (target _blank, window.open) or a load in place.
    /// </summary>
    void Request(string address, bool window)
    {
        bool byUser = user;
        var u = Uri.TryCreate(new Uri(Source), address, out var r) ? r.AbsoluteUri : address;
        // Handled on the new-window arguments is never read, so no window opens when a handler
        // leaves it false. In that case the runtime opens a popup window.
        ui.Post(_ =>
        {
            if (!window) _ = Load(u, byUser, null);
            else NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = u, IsUserInitiated = byUser });
        }, null);
    }

    /// <summary>
    /// entry is the history index that a back, forward or reload returns to; null adds an entry.
    /// </summary>
    async Task Load(string uri, bool byUser, int? entry)
    {
        loading?.Cancel();
        var cancel = loading = new CancellationTokenSource();
        var id = ++lastId;
        int status = 0;
        try
        {
            string body = "";
            for (int hop = 0; ; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = byUser, NavigationId = id };
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Complete(id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                var asked = new CoreWebView2WebResourceRequestedEventArgs { Request = { Method = "GET", Uri = uri } };
                if (documentFilter) WebResourceRequested?.Invoke(this, asked);
                if (asked.Response is { } given)
                {
                    status = given.StatusCode;
                    body = given.Content is null ? "" : await new StreamReader(given.Content).ReadToEndAsync();
                    break;
                }
                var answer = await Fetch(new Uri(uri), cancel.Token);
                status = (int)answer.StatusCode;
                var location = answer.Headers.Location;
                if (status is >= 300 and < 400 && location is not null && hop < 20) { uri = new Uri(new Uri(uri), location).AbsoluteUri; continue; }
                if (answer.Content.Headers.ContentDisposition is { DispositionType: "attachment" } attachment)
                {
                    await Save(answer, attachment.FileName?.Trim('"') ?? Path.GetFileName(new Uri(uri).AbsolutePath));
                    Complete(id, true, status, CoreWebView2WebErrorStatus.Unknown);
                    return;
                }
                body = await answer.Content.ReadAsStringAsync();
                break;
            }
            await Commit(uri, body, entry, cancel.Token);
            // Frames only raise FrameNavigationStarting here. They are never fetched and their
            // Cancel is not read, while the runtime loads each frame.
            foreach (var frame in Document!.QuerySelectorAll("iframe[src],frame[src]"))
                FrameNavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = new Uri(new Uri(uri), frame.GetAttribute("src")).AbsoluteUri, NavigationId = ++lastId });
            Complete(id, status < 400, status, CoreWebView2WebErrorStatus.Unknown);
        }
        catch (Exception ex) when (ex is OperationCanceledException && cancel.IsCancellationRequested)
        {
            Complete(id, false, 0, CoreWebView2WebErrorStatus.OperationCanceled);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            var error = Failure(ex);
            await Commit(uri, "<title>" + error + "</title>", entry, cancel.Token);
            Complete(id, false, 0, error);
        }
    }

    async Task<HttpResponseMessage> Fetch(Uri u, CancellationToken cancel)
    {
        var to = hosts.TryGetValue(u.IdnHost, out var address) ? new Uri("http://" + address + u.PathAndQuery) : u;
        var ask = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, to);
        var cookie = cookies.GetCookieHeader(u);
        if (cookie != "") ask.Headers.Add("Cookie", cookie);
        var answer = await http.SendAsync(ask, cancel);
        if (answer.Headers.TryGetValues("Set-Cookie", out var set))
            foreach (var c in set) cookies.SetCookies(u, c);
        return answer;
    }

    async Task Save(HttpResponseMessage answer, string name)
    {
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        // A file of the same name already in Downloads is overwritten here, where the runtime
        // saves under a new numbered name.
        var path = Path.Combine(folder, Path.GetFileName(name));
        using (var file = File.Create(path)) await answer.Content.CopyToAsync(file);
        saved.Add(path);
    }

    async Task Commit(string uri, string body, int? entry, CancellationToken cancel)
    {
        // Scripts given to AddScriptToExecuteOnDocumentCreatedAsync run first, as on a new document.
        var head = "<script>" + bootstrap + string.Join("\n", scripts) + "</script>";
        Document = await browsing.OpenAsync(r => r.Content(head + body).Address(uri), cancel);
        Source = uri;
        if (entry is int i) { index = i; history[i] = uri; }
        // As in Chromium, loading the current entry's address again replaces that entry.
        else if (index < 0 || history[index] != uri) { history.RemoveRange(index + 1, history.Count - index - 1); history.Add(uri); index++; }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
        Changed?.Invoke();
    }

    void Complete(ulong id, bool success, int status, CoreWebView2WebErrorStatus error) =>
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = success, HttpStatusCode = status, WebErrorStatus = error });

    static CoreWebView2WebErrorStatus Failure(Exception ex)
    {
        if (ex is OperationCanceledException) return CoreWebView2WebErrorStatus.Timeout;
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is WebException w)
                return w.Status switch
                {
                    WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                    WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                    WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure => CoreWebView2WebErrorStatus.ConnectionReset,
                    WebExceptionStatus.RequestCanceled => CoreWebView2WebErrorStatus.ConnectionAborted,
                    _ => CoreWebView2WebErrorStatus.Disconnected,
                };
            else if (e is System.Net.Sockets.SocketException s)
                return s.SocketErrorCode switch
                {
                    System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    System.Net.Sockets.SocketError.ConnectionRefused => CoreWebView2WebErrorStatus.CannotConnect,
                    System.Net.Sockets.SocketError.TimedOut => CoreWebView2WebErrorStatus.Timeout,
                    System.Net.Sockets.SocketError.ConnectionReset => CoreWebView2WebErrorStatus.ConnectionReset,
                    _ => CoreWebView2WebErrorStatus.ConnectionAborted,
                };
        return CoreWebView2WebErrorStatus.Disconnected;
    }

    /// <summary>
    /// Receives the navigations that the page's links and scripts start.
    /// </summary>
    sealed class Pages(CoreWebView2 view) : INavigationHandler
    {
        public bool SupportsProtocol(string protocol) => true;
        public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken cancel)
        {
            view.Request(request.Target.Href, (request.Source as IElement)?.GetAttribute("target") == "_blank");
            return Task.FromResult<IDocument>(null!);
        }
    }
}
