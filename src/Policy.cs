/*
 * Classifies absolute web addresses for the embedded browser: Web parses and filters a string, and
 * the host checks build on its result. Fallback chooses the backup root for eligible main-site
 * pages, and PublicAddress reduces an address to a shareable link.
 */
using System;
using System.Text.RegularExpressions;

namespace ACGLight {
    public static class Policy {
        public const string Main = "https://selrorel.com/";
        public const string Backup = "https://cyvatia.com/";
        /// <summary>
        /// Returns null for relative addresses, non-http(s) schemes or any user-info part, and
        /// every check below treats null as false.
        /// </summary>
        public static Uri Web(string address) {
            Uri u;
            return Uri.TryCreate(address, UriKind.Absolute, out u)
                    && (u.Scheme == "https" || u.Scheme == "http")
                    && u.UserInfo == ""
                ? u
                : null;
        }
        public static bool Site(Uri u) {
            return u != null && u.Scheme == "https" && u.IsDefaultPort
                && (u.IdnHost == "selrorel.com" || u.IdnHost == "www.selrorel.com");
        }
        /// <summary>
        /// Unlike Site, this accepts any scheme and port.
        /// </summary>
        public static bool Alternate(Uri u) {
            return u != null && (u.IdnHost == "cyvatia.com" || u.IdnHost == "www.cyvatia.com");
        }
        public static bool AllowedAddressPage(string method, string address) {
            Uri u = Web(address);
            // When Alternate gets null it returns false, so u.Scheme is only read for a parsed
            // address.
            return method == "GET" && Alternate(u) && u.Scheme == "https"
                && u.IsDefaultPort && u.Query == "";
        }
        public static string Fallback(string address, int status, string error) {
            Uri u = Web(address);
            // Matching paths or query keys keep the page off the backup; for example "/checkout/x"
            // or "?redirect_to=1" both return empty.
            if (!Site(u) || Regex.IsMatch(u.AbsolutePath,
                    @"^/(?:user|order|oauth|login|register|lostpwd|checkout|pay|payment|wp-[^/]+)(?:/|$)",
                    RegexOptions.IgnoreCase)
                || Regex.IsMatch(u.Query,
                    @"(?:[?&])(?:order|trade|payment|pay|action|nonce|redirect|code|token|return|sign|key)[^=]*=",
                    RegexOptions.IgnoreCase)) {
                return "";
            }
            if (status >= 500 && status <= 599) {
                return Backup;
            }
            // Any other positive status means the server answered, so only status 0 or below
            // reaches the error names.
            if (status > 0) {
                return "";
            }
            switch (error) {
            case "ServerUnreachable":
            case "Timeout":
            case "ConnectionAborted":
            case "ConnectionReset":
            case "Disconnected":
            case "CannotConnect":
            case "HostNameNotResolved":
                return Backup;
            default:
                return "";
            }
        }
        public static bool Auth(Uri u) {
            return u != null && u.Scheme == "https" && u.IsDefaultPort
                && (u.IdnHost == "qq.cimg.cc" || u.IdnHost == "qq.com"
                    || u.IdnHost.EndsWith(".qq.com", StringComparison.Ordinal));
        }
        public static string PublicAddress(Uri u) {
            if (Alternate(u)) {
                return Backup;
            }
            if (!Site(u)) {
                return null;
            }
            string p = u.AbsolutePath;
            // Keeps the root, "/123.html", one tag or category segment, or a listed section; any
            // other path becomes the main root.
            if (!Regex.IsMatch(p, @"^/(?:[0-9]+\.html|(?:tag|category)/[^/?#]+/?|(?:meiriyitu|bizhituku|jingpintubao|zigouziyuan|hejixiazai|xiurwxl|vip-prices)/?)?$")) {
                return Main;
            }
            return u.GetLeftPart(UriPartial.Path);
        }
    }
}
