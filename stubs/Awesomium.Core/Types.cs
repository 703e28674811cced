// Stand-in for the Awesomium browser engine (not available): settings, event data and helpers
// the callers name.
using System;

namespace Awesomium.Core
{
    public class WebConfig
    {
    }

    public class WebPreferences
    {
        /// <summary>
        /// Kept only: the stand-in renders nothing.
        /// </summary>
        public string CustomCSS { get; set; }
    }

    public enum DocumentReadyState
    {
        Loading,
        Ready
    }

    public class FrameEventArgs : EventArgs
    {
        public bool IsMainFrame { get; set; }
    }

    public class LoadingFrameFailedEventArgs : FrameEventArgs
    {
        public string ErrorCode { get; set; }
    }

    public class DocumentReadyEventArgs : EventArgs
    {
        public DocumentReadyState ReadyState { get; set; }
    }

    public class ShowCreatedWebViewEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public static class StringExtensions
    {
        public static Uri ToUri(this string url)
        {
            return new Uri(url);
        }
    }
}
