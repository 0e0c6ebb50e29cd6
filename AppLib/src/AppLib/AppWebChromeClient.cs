/*
 * Passes WebView load progress on to a delegate supplied at construction, after Cordova's own
 * handling runs. It throttles the updates: a value is forwarded only when it differs from the last
 * forwarded value and one of three things holds: that last value was 100, the new value is 100, or
 * at least a second has passed since the last forward.
 */
using Org.Apache.Cordova.Engine;
using System;
using Android.Webkit;

namespace AppLib
{
    public class AppWebChromeClient : SystemWebChromeClient
    {
        private OnProgressChanged onProgressChanged;
        private DateTime lastTime = DateTime.MinValue;
        /// <summary>
        /// Holds the last forwarded value, not the last reported one, and starts at 0, so an
        /// initial report of 0 is never forwarded.
        /// </summary>
        private int curProgress;

        public AppWebChromeClient(SystemWebViewEngine engine, OnProgressChanged onProgressChanged) : base(engine)
        {
            this.onProgressChanged = onProgressChanged;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);

            if (onProgressChanged != null && newProgress != curProgress)
            {
                bool call = false;
                var now = DateTime.Now;
                if (curProgress == 100)
                {
                    call = true;
                }
                else if (newProgress == 100)
                {
                    call = true;
                }
                else
                {
                    // Example: 40 forwarded at t=0, 55 at t=0.5 dropped, 70 at t=1.2 forwarded.
                    // The first non-100 report always passes because lastTime starts at MinValue.
                    if ((now - lastTime).TotalSeconds >= 1)
                    {
                        call = true;
                    }
                }

                if (call)
                {
                    curProgress = newProgress;
                    lastTime = now;
                    onProgressChanged(newProgress);
                } 
            }
        }
    }
}
