// Stand-in for the Awesomium browser engine (not available): a queue of work run on the thread
// that calls Run. It renders nothing and runs no script.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Awesomium.Core
{
    public static class WebCore
    {
        private static readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private static readonly List<WebSession> _sessions = new List<WebSession>();

        public static bool IsInitialized { get; private set; }

        public static IEnumerable<WebSession> Sessions
        {
            get { lock (_sessions) return _sessions.ToArray(); }
        }

        public static void Initialize(WebConfig config)
        {
            IsInitialized = true;
        }

        public static WebSession CreateWebSession(WebPreferences preferences)
        {
            var session = new WebSession();
            lock (_sessions) _sessions.Add(session);
            return session;
        }

        /// <summary>
        /// Runs the queued work on the calling thread for the rest of the process; that thread
        /// does not keep the process alive.
        /// </summary>
        public static void Run(EventHandler started)
        {
            Thread.CurrentThread.IsBackground = true;
            started?.Invoke(null, EventArgs.Empty);
            foreach (var work in _work.GetConsumingEnumerable())
            {
                work();
            }
        }

        public static void QueueWork(Action work)
        {
            _work.Add(work);
        }

        public static WebView CreateWebView(int width, int height, WebSession session)
        {
            return new WebView(session);
        }
    }
}
