/* Stand-in for winhttp.dll's WinHttpGetIEProxyConfigForCurrentUser, built into libwinhttp.so.
   The user's proxy here is the http_proxy and https_proxy environment variables (or in capitals):
   one value for both gives "host:port", two different values "http=host:port;https=host:port",
   one alone "http=host:port" or "https=host:port", none leaves the proxy empty. Strings are UTF-16,
   freed by the kernel32 stand-in's GlobalFree. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int fAutoDetect;
    uint16_t *lpszAutoConfigUrl;
    uint16_t *lpszProxy;
    uint16_t *lpszProxyBypass;
} WINHTTP_CURRENT_USER_IE_PROXY_CONFIG;

static const char *proxy_env(const char *lower, const char *upper)
{
    const char *value = getenv(lower);
    if (value == NULL || *value == '\0')
        value = getenv(upper);
    if (value == NULL || *value == '\0')
        return NULL;
    /* "http://host:port/" becomes "host:port" */
    const char *scheme = strstr(value, "://");
    return scheme ? scheme + 3 : value;
}

static size_t host_length(const char *value)
{
    size_t length = strlen(value);
    while (length > 0 && value[length - 1] == '/')
        length--;
    return length;
}

static void append(char *out, const char *prefix, const char *value)
{
    strcat(out, prefix);
    strncat(out, value, host_length(value));
}

static uint16_t *to_utf16(const char *text)
{
    size_t length = strlen(text);
    uint16_t *wide = malloc((length + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= length; i++)
        wide[i] = (unsigned char) text[i];
    return wide;
}

int WinHttpGetIEProxyConfigForCurrentUser(WINHTTP_CURRENT_USER_IE_PROXY_CONFIG *config)
{
    const char *http = proxy_env("http_proxy", "HTTP_PROXY");
    const char *https = proxy_env("https_proxy", "HTTPS_PROXY");
    config->fAutoDetect = 0;
    if (http == NULL && https == NULL)
        return 1;

    char *proxy = calloc(strlen(http ? http : "") + strlen(https ? https : "") + 16, 1);
    if (http && https && (host_length(http) != host_length(https) || strncmp(http, https, host_length(http)) != 0))
    {
        append(proxy, "http=", http);
        append(proxy, ";https=", https);
    }
    else if (http && https)
    {
        append(proxy, "", http);
    }
    else
    {
        append(proxy, http ? "http=" : "https=", http ? http : https);
    }
    config->lpszProxy = to_utf16(proxy);
    free(proxy);
    return 1;
}
