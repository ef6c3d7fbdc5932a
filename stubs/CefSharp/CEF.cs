// Stand-in for the CefSharp library (the embedded Chromium): only the members Lantetia calls.
// The browser itself is a renderer and is not rebuilt here.
using System.Collections.Generic;

namespace CefSharp
{
    public class Settings
    {
    }

    public class BrowserSettings
    {
        public bool Accelerated2dCanvasDisabled { get; set; }
        public bool AcceleratedCompositingEnabled { get; set; }
        public bool AcceleratedFiltersDisabled { get; set; }
        public bool AcceleratedLayersDisabled { get; set; }
        public bool AcceleratedPaintingDisabled { get; set; }
        public bool AcceleratedPluginsDisabled { get; set; }
        public bool JavaDisabled { get; set; }
        public bool PluginsDisabled { get; set; }
        public bool WebGlDisabled { get; set; }
    }

    public interface IWebBrowser
    {
        void Load(string url);
    }

    public interface ILoadHandler
    {
        bool OnLoadError(IWebBrowser browser, string url, int errorCode, ref string errorText);
    }

    public static class CEF
    {
        private static readonly Dictionary<string, object> JsObjects = new Dictionary<string, object>();

        public static bool Initialize(Settings settings)
        {
            return true;
        }

        public static void RegisterJsObject(string name, object obj)
        {
            JsObjects[name] = obj;
        }

        public static void Shutdown()
        {
            JsObjects.Clear();
        }
    }
}
