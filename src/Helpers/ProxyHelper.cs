/*
 * Turns the current user's proxy setting into an array of anonymous objects, each with a url and a
 * scheme, which NodeProcess serializes into the helper's environment. A per-scheme list yields one
 * entry per well-formed "scheme=host" pair, and a single host yields entries for http, https and
 * ftp. No proxy or a thrown exception gives an empty array.
 */
using System;
using System.Linq;

namespace Lantetia.Helpers
{
    class ProxyHelper
    {
        public static Array GetProxyInfo()
        {
            using (var config = ProxyConfig.CurrentUserProxyConfig)
            {
                // No configured proxy gives an empty array rather than null.
                if (config.Proxy == null)
                {
                    return new object[] { };
                }

                try
                {
                    // A string containing ';' or '=' is treated as a per-scheme list like
                    // "http=h:80;https=h:443" or "http=h:80". Entries without exactly one '=' are
                    // skipped.
                    if (config.Proxy.IndexOf(';') != -1 || config.Proxy.IndexOf('=') != -1)
                    {
                        var parts = config.Proxy.Split(';');
                        return parts.SelectMany(p =>
                        {
                            var split = p.Split('=');
                            if (split.Length == 2)
                            {
                                var scheme = (split[0] == "https" ? "http" : split[0]) + "://";
                                return new object[]
                                {
                                    new
                                    {
                                        url = scheme + split[1],
                                        scheme = split[0]
                                    }
                                };
                            }

                            // An empty array lets SelectMany drop malformed entries such as "h:80"
                            // or "a=b=c".
                            return new object[0];
                        }).ToArray();
                    }
                    else
                    {
                        // all schemes
                        var url = "http://" + config.Proxy;
                        return new object[]
                        {
                            new {
                                url = url,
                                scheme = "http"
                            },
                            new {
                                url = url,
                                scheme = "https"
                            },
                            new {
                                url = "ftp://" + config.Proxy,
                                scheme = "ftp"
                            }
                        };
                    }
                }
                catch (Exception)
                {
                    // invalid url
                    return new object[] { };
                }
            }
        }
    }
}
