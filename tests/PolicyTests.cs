/*
 * Checks the address rules in Policy with xUnit theories: which strings parse as web addresses,
 * which hosts count as the main site, the address host or the sign-in hosts, when a failed
 * main-site load falls back to Policy.Backup, and how an address is cut down to a link that can be
 * shared. Each InlineData row is one case, run through one Policy call and compared with its
 * expected value. Site, Alternate, Auth and PublicAddress take what Web returns, so those theories
 * parse with Web first.
 */
using System;
using Xunit;

namespace ACGLight.Tests;

public class PolicyTests
{
    /// <summary>
    /// Relative paths, a non-http scheme such as ftp, and user info such as user:pw@ must all give
    /// null. The null row expects null back, not an exception.
    /// </summary>
    [Theory]
    [InlineData("https://selrorel.com/1.html", true)]
    [InlineData("http://cyvatia.com/", true)]
    [InlineData("/relative/path", false)]
    [InlineData("ftp://selrorel.com/", false)]
    [InlineData("https://user:pw@selrorel.com/", false)]
    [InlineData(null, false)]
    public void WebKeepsOnlyAbsoluteHttpWithoutUserInfo(string? address, bool parsed) => Assert.Equal(parsed, Policy.Web(address!) is not null);

    [Theory]
    [InlineData("https://selrorel.com/x", true, false)]
    [InlineData("https://www.selrorel.com/", true, false)]
    [InlineData("http://selrorel.com/", false, false)]
    [InlineData("https://selrorel.com:8443/", false, false)]
    [InlineData("https://cyvatia.com/", false, true)]
    [InlineData("http://www.cyvatia.com:81/", false, true)]
    [InlineData("https://evil-selrorel.com/", false, false)]
    public void SiteAndAlternateMatchTheirHosts(string address, bool site, bool alternate)
    {
        Assert.Equal(site, Policy.Site(Policy.Web(address)));
        Assert.Equal(alternate, Policy.Alternate(Policy.Web(address)));
        // Whatever the row, each test also checks that all three predicates give false for null.
        Assert.False(Policy.Site(null!) || Policy.Alternate(null!) || Policy.Auth(null!));
    }

    /// <summary>
    /// Only a GET to the address host or its www form passes, and only over https on the default
    /// port with no query. A POST, ?from=x, http, port 444, the main host and an unparsable string
    /// must all give false.
    /// </summary>
    [Theory]
    [InlineData("GET", "https://cyvatia.com/", true)]
    [InlineData("GET", "https://www.cyvatia.com/new", true)]
    [InlineData("POST", "https://cyvatia.com/", false)]
    [InlineData("GET", "https://cyvatia.com/?from=x", false)]
    [InlineData("GET", "http://cyvatia.com/", false)]
    [InlineData("GET", "https://cyvatia.com:444/", false)]
    [InlineData("GET", "https://selrorel.com/", false)]
    [InlineData("GET", "not an address", false)]
    public void AllowedAddressPageIsPlainHttpsGetOfTheAddressHost(string method, string address, bool allowed) =>
        Assert.Equal(allowed, Policy.AllowedAddressPage(method, address));

    /// <summary>
    /// Policy.Backup is expected only for a main-site https page that got a 503, or a status of 0
    /// with CannotConnect or HostNameNotResolved. The test expects an empty string for a cancel, a
    /// timeout, a 404, and a 200 even when an error is given. It expects the same for /user,
    /// /login, wp-admin, checkout, redirect_to or token queries, the address host and plain http.
    /// </summary>
    [Theory]
    [InlineData("https://selrorel.com/1.html", 503, "", Policy.Backup)]
    [InlineData("https://selrorel.com/", 0, "CannotConnect", Policy.Backup)]
    [InlineData("https://selrorel.com/", 0, "HostNameNotResolved", Policy.Backup)]
    [InlineData("https://selrorel.com/", 0, "OperationCanceled", "")]
    [InlineData("https://selrorel.com/", 404, "", "")]
    [InlineData("https://selrorel.com/", 200, "CannotConnect", "")]
    [InlineData("https://selrorel.com/user/fav", 503, "", "")]
    [InlineData("https://selrorel.com/login", 0, "Timeout", "")]
    [InlineData("https://selrorel.com/wp-admin/x", 502, "", "")]
    [InlineData("https://selrorel.com/checkout/x", 503, "", "")]
    [InlineData("https://selrorel.com/?redirect_to=1", 503, "", "")]
    [InlineData("https://selrorel.com/?s=a&token=2", 503, "", "")]
    [InlineData("https://cyvatia.com/", 503, "", "")]
    [InlineData("http://selrorel.com/", 503, "", "")]
    public void FallbackOnlyForEligibleMainSitePagesThatFailed(string address, int status, string error, string expected) =>
        Assert.Equal(expected, Policy.Fallback(address, status, error));

    /// <summary>
    /// Besides qq.com and its subdomains such as graph.qq.com, qq.cimg.cc is accepted. Plain http
    /// is refused, and so is notqq.com, which only ends in qq.com.
    /// </summary>
    [Theory]
    [InlineData("https://qq.com/", true)]
    [InlineData("https://graph.qq.com/oauth", true)]
    [InlineData("https://qq.cimg.cc/a", true)]
    [InlineData("http://graph.qq.com/", false)]
    [InlineData("https://notqq.com/", false)]
    public void AuthAcceptsTheSignInHostsOverHttps(string address, bool auth) => Assert.Equal(auth, Policy.Auth(Policy.Web(address)));

    [Theory]
    [InlineData("https://selrorel.com/", "https://selrorel.com/")]
    [InlineData("https://selrorel.com/123.html?x=1#c", "https://selrorel.com/123.html")]
    [InlineData("https://www.selrorel.com/tag/cat/", "https://www.selrorel.com/tag/cat/")]
    [InlineData("https://selrorel.com/meiriyitu", "https://selrorel.com/meiriyitu")]
    [InlineData("https://selrorel.com/user/fav", Policy.Main)]
    [InlineData("https://selrorel.com/tag/a/b", Policy.Main)]
    [InlineData("https://cyvatia.com/?from=x", Policy.Backup)]
    [InlineData("https://wpa.qq.com/x", null)]
    [InlineData("http://selrorel.com/", null)]
    public void PublicAddressReducesToAShareableLink(string address, string? expected) =>
        Assert.Equal(expected, Policy.PublicAddress(Policy.Web(address)));
}
