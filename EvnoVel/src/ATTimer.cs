/*
 * Wraps a repeating System.Timers.Timer so that each elapsed interval raises OnTimer with this
 * wrapper as the argument, which lets the handler call Stop on the timer that fired it. The
 * optional browser or HTTP request given at construction is only stored, so handlers can read it
 * back from the wrapper.
 */
using System;



namespace EvnoVel
{
    public class ATTimer
    {
        public delegate void TimerEventHandler(ATTimer t);
        public event TimerEventHandler OnTimer;
        private System.Timers.Timer myTimer;

        /// <summary>
        /// Set only by the browser constructor and null otherwise.
        /// </summary>
        public IEbrowser Browser
        {
            get;
            private set;
        }

        /// <summary>
        /// Set only by the request constructor and null otherwise.
        /// </summary>
        public HttpRequest Request
        {
            get;
            private set;
        }

        public ATTimer(double interval, TimerEventHandler timerEvent)
        {
            this.Initialize(interval, timerEvent, null, null);
        }

        public ATTimer(double interval, TimerEventHandler timerEvent, HttpRequest httpRequest)
        {
            this.Initialize(interval, timerEvent, httpRequest, null);
        }

        public ATTimer(double interval, TimerEventHandler timerEvent, IEbrowser browser)
        {
            this.Initialize(interval, timerEvent, null, browser);
        }

        public void Stop()
        {
            this.myTimer.Stop();
        }

        private void Initialize(double interval, TimerEventHandler timerEvent, HttpRequest httpRequest, IEbrowser browser)
        {
            this.myTimer = new System.Timers.Timer(interval);
            // Counting starts as soon as the timer is built. Because AutoReset is true, ticks
            // repeat every interval milliseconds until Stop is called.
            this.myTimer.Start();

            this.myTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.MyTimer_Elapsed);
            this.OnTimer += timerEvent;
            myTimer.AutoReset = true;

            this.Browser = browser;
            this.Request = httpRequest;
        }
        private void MyTimer_Elapsed(Object o, System.Timers.ElapsedEventArgs e)
        {
                    // Runs on a thread-pool thread, because no SynchronizingObject is set on the
                    // underlying timer.
                    this.OnTimer(this);
        }

    }
}
