/*
 * Reads the current user's Internet Explorer proxy settings through WinHTTP and exposes them as
 * managed values. The constructor fills a native struct whose three string pointers stay owned by
 * the instance. Each string property converts its pointer on first read and caches the result.
 * Dispose or the finalizer frees those strings and zeroes the pointers, so a string not read
 * before disposal comes back null.
 */
using System;
using System.Runtime.InteropServices;

namespace Lantetia.Helpers
{
    public sealed class ProxyConfig : IDisposable
    {
        /// <summary>
        /// Field order must match the native struct passed by reference to WinHTTP; bool marshals
        /// as a 4-byte Win32 BOOL.
        /// </summary>
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        private WINHTTP_CURRENT_USER_IE_PROXY_CONFIG _config;
        private string _autoConfigUrl;
        private string _proxy;
        private string _proxyBypass;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalFree(IntPtr mem);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        private ProxyConfig()
        {
            _config = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            _config.fAutoDetect = false;
            _config.lpszAutoConfigUrl = IntPtr.Zero;
            _config.lpszProxy = IntPtr.Zero;
            _config.lpszProxyBypass = IntPtr.Zero;
            // Because the pointers start at zero, any field the call leaves unset is later read as
            // absent.
            WinHttpGetIEProxyConfigForCurrentUser(ref _config);
        }

        public static ProxyConfig CurrentUserProxyConfig
        {
            get
            {
                // Every read creates a separate instance owning its own native strings, so each
                // one needs disposing.
                return new ProxyConfig();
            }
        }

        public bool AutoDetect
        {
            get
            {
                return _config.fAutoDetect;
            }
        }

        public string AutoConfigUrl
        {
            get
            {
                // A zero pointer converts to null, so an absent value is converted again on each
                // read and still returns null.
                if (_autoConfigUrl == null)
                    _autoConfigUrl = Marshal.PtrToStringUni(_config.lpszAutoConfigUrl);
                return _autoConfigUrl;
            }
        }

        public string Proxy
        {
            get
            {
                if (_proxy == null)
                    _proxy = Marshal.PtrToStringUni(_config.lpszProxy);
                return _proxy;
            }
        }

        public string ProxyBypass
        {
            get
            {
                if (_proxyBypass == null)
                    _proxyBypass = Marshal.PtrToStringUni(_config.lpszProxyBypass);
                return _proxyBypass;
            }
        }

        public void Dispose()
        {
            // Zeroing each pointer after freeing lets a repeated Dispose skip it.
            if (_config.lpszAutoConfigUrl != IntPtr.Zero)
            {
                GlobalFree(_config.lpszAutoConfigUrl);
                _config.lpszAutoConfigUrl = IntPtr.Zero;
            }
            if (_config.lpszProxy != IntPtr.Zero)
            {
                GlobalFree(_config.lpszProxy);
                _config.lpszProxy = IntPtr.Zero;
            }
            if (_config.lpszProxyBypass != IntPtr.Zero)
            {
                GlobalFree(_config.lpszProxyBypass);
                _config.lpszProxyBypass = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        ~ProxyConfig()
        {
            Dispose();
        }
    }
}
