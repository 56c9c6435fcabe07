// Stand-in for the framework's threading library: a small working replacement written from its
// callers in this library.
using System;
using System.Diagnostics;

namespace Seagull.Framework.Threading
{
    /// <summary>
    /// A repeating countdown: it expires once its interval has run out, and then starts again.
    /// </summary>
    public class CountdownInterval
    {
        private readonly TimeSpan _interval;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private bool _expiredAtStart;

        /// <summary>
        /// Initializes a new instance of the <see cref="CountdownInterval"/> class.
        /// </summary>
        /// <param name="interval">The length of the countdown.</param>
        /// <param name="startExpired">True when the countdown counts as run out before its first interval.</param>
        public CountdownInterval(TimeSpan interval, bool startExpired)
        {
            _interval = interval;
            _expiredAtStart = startExpired;
        }

        /// <summary>
        /// Gets whether the countdown has run out; when it has, the next countdown starts.
        /// </summary>
        public bool Expired
        {
            get
            {
                if (!_expiredAtStart && (_stopwatch.Elapsed < _interval))
                {
                    return false;
                }

                _expiredAtStart = false;
                _stopwatch.Restart();
                return true;
            }
        }
    }
}
