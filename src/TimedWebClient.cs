/*
 * A WebClient subclass that applies one timeout to every request it creates. It overrides
 * GetWebRequest and sets Timeout on the base request, using the value given to the constructor or
 * 10000 by default.
 */
using System;
using System.Net;

namespace WorkTime
{
    internal class TimedWebClient : WebClient
    {
        // Timeout in milliseconds, default = 10,000 msec
        private int _time;
        public TimedWebClient()
        {
            this._time = 10000;
        }
        public TimedWebClient(int _newtime)
        {
            this._time = _newtime;
        }
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = this._time;
            return w;
        }
    }
}
