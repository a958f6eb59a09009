using System;
using System.Threading;

namespace norveRio
{
    public class wEvent : IDisposable
    {
        public ManualResetEventSlim hEvent;

        public wEvent(bool initialState = false)
        {
            hEvent = new ManualResetEventSlim(initialState);
        }
        public void Dispose()
        {
            hEvent.Dispose();
        }

        public bool isSet => hEvent.IsSet;
        public void reset()
        {
            hEvent.Reset();
        }
        public void set()
        {
            hEvent.Set();
        }
        public void wait(bool reset, int timeout = -1)
        {
            hEvent.Wait(timeout);

            if (reset)
                this.reset();
        }
    }
}
