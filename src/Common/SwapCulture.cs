using System;
using System.Globalization;
using System.Threading;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// Sets the thread's culture to the one named, if any, until disposed.
    /// </summary>
    public class SwapCulture : IDisposable
    {
        private readonly CultureInfo previous = Thread.CurrentThread.CurrentCulture;

        public static SwapCulture Swap(string name)
        {
            SwapCulture sc = new SwapCulture();
            if (!string.IsNullOrEmpty(name))
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            }
            return sc;
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = previous;
        }
    }
}
