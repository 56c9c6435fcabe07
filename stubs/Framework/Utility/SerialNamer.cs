// Stand-in for the framework's utility library: a small working replacement written from its
// callers in this library.
using System;
using System.Collections.Generic;

namespace Seagull.Framework.Utility
{
    /// <summary>
    /// Hands out numbered names such as Table1, Table2, ... made from a prefix and a format.
    /// A name is not handed out again while it is reserved, or issued and not freed.
    /// </summary>
    public class SerialNamer
    {
        private readonly string _prefix;
        private readonly string _format;
        private readonly int _firstNumber;
        // The names taken, issued or reserved.
        private readonly HashSet<string> _taken;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialNamer"/> class.
        /// </summary>
        /// <param name="prefix">The text the names start with.</param>
        /// <param name="format">The composite format of a name: {0} is the prefix, {1} the number.</param>
        /// <param name="firstNumber">The number of the first name.</param>
        /// <param name="capacity">The number of names expected, to size the name sets.</param>
        public SerialNamer(string prefix, string format, int firstNumber, int capacity)
        {
            _prefix = prefix;
            _format = format;
            _firstNumber = firstNumber;
            _taken = new HashSet<string>(capacity, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Issues the lowest numbered name that is neither issued nor reserved.
        /// </summary>
        /// <returns>The name.</returns>
        public string NextName()
        {
            for (int number = _firstNumber; ; number++)
            {
                string name = string.Format(_format, _prefix, number);
                if (_taken.Add(name))
                {
                    return name;
                }
            }
        }

        /// <summary>
        /// Frees an issued or reserved name so that it may be handed out again.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>True when the name was issued or reserved by this namer.</returns>
        public bool FreeName(string name)
        {
            return (name != null) && _taken.Remove(name);
        }

        /// <summary>
        /// Reserves a name so that it is not handed out.
        /// </summary>
        /// <param name="name">The name.</param>
        public void ReserveName(string name)
        {
            if (name != null)
            {
                _taken.Add(name);
            }
        }

        /// <summary>
        /// Frees every issued and reserved name.
        /// </summary>
        public void Reset()
        {
            _taken.Clear();
        }
    }
}
