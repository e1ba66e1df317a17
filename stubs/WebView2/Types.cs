/*
 * Stand-in for the Microsoft.Web.WebView2 package where the WebView2 runtime cannot run: the
 * settings, environment, request, response, event-argument and enum types that the program uses,
 * with only the members it calls. CoreWebView2.cs does the loading.
 */
using System;
using System.IO;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2WebResourceContext { All, Document }
public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError }

public class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
}

/// <summary>
/// This stub is built with new, unlike the library, where an environment comes only from the static
/// CoreWebView2Environment.CreateAsync.
/// </summary>
public class CoreWebView2Environment
{
    /// <summary>headers: "Name: value" lines.</summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
}

public class CoreWebView2WebResourceRequest
{
    public string Method { get; internal set; } = "GET";
    public string Uri { get; internal set; } = "";
}

public class CoreWebView2WebResourceResponse
{
    public Stream? Content { get; internal set; }
    public int StatusCode { get; internal set; }
    public string ReasonPhrase { get; internal set; } = "";
    /// <summary>
    /// The headers stay the raw string handed to CreateWebResourceResponse, unlike the library,
    /// where Headers is a CoreWebView2HttpResponseHeaders collection that is read through its
    /// methods.
    /// </summary>
    public string Headers { get; internal set; } = "";
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; }
    public ulong NavigationId { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public int HttpStatusCode { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    public ulong NavigationId { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool IsUserInitiated { get; internal set; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public CoreWebView2PermissionState State { get; set; }
}
