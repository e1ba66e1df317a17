/*
 * Stand-in for the WebView2 WinForms control where the WebView2 runtime cannot run. It renders no
 * page: it shows the page's title and address and lists its links, and a click on one is the
 * user's click on that link. The browser work is done by the stand-in CoreWebView2.
 */
using AngleSharp.Html.Dom;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms;

public class CoreWebView2CreationProperties
{
    public string? UserDataFolder { get; set; }
    public bool IsInPrivateModeEnabled { get; set; }
}

public class WebView2 : Control
{
    readonly Label heading = new() { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 6, 12, 6), UseMnemonic = false };
    readonly ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
    IHtmlAnchorElement[] anchors = [];
    public CoreWebView2CreationProperties? CreationProperties { get; set; }
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public bool AllowExternalDrop { get; set; } = true;
    public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;
    public bool CanGoForward => CoreWebView2?.CanGoForward ?? false;

    public WebView2()
    {
        Controls.Add(list);
        Controls.Add(heading);
        list.Click += (_, _) => { if (list.SelectedIndex >= 0) CoreWebView2.Click(anchors[list.SelectedIndex]); };
        // The mouse's side buttons reach the control's own handlers, as on a rendered page.
        list.MouseDown += (_, e) => OnMouseDown(e);
    }

    public Task EnsureCoreWebView2Async()
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(CreationProperties?.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"));
            CoreWebView2.Changed += Show;
        }
        return Task.CompletedTask;
    }

    new void Show()
    {
        var page = CoreWebView2.Document!;
        heading.Text = page.Title + "\r\n" + CoreWebView2.Source;
        anchors = page.QuerySelectorAll("a[href]").OfType<IHtmlAnchorElement>().ToArray();
        list.Items.Clear();
        list.Items.AddRange(anchors.Select(a => (object)(a.TextContent.Trim() + "    " + a.Href)).ToArray());
    }

    public void GoBack() => CoreWebView2?.GoBack();
    public void GoForward() => CoreWebView2?.GoForward();
    public void Reload() => CoreWebView2?.Reload();
}
