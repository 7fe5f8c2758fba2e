/*
 * Ordered list of name/value collector options that can be added to and enumerated. The list and
 * its option type are both marked serializable.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace LsCommon
{
    /// <summary>
    /// Named collector options sent with a job; serializable so they travel by value over remoting.
    /// </summary>
    [Serializable]
    public class CollectorOptions : IEnumerable<CollectorOption>
    {
        private readonly List<CollectorOption> _options = new List<CollectorOption>();

        /// <summary>
        /// Duplicate names are kept as separate entries, in the order they were added; nothing is
        /// checked or replaced.
        /// </summary>
        public void Add(string name, string value)
        {
            _options.Add(new CollectorOption(name, value));
        }

        public IEnumerator<CollectorOption> GetEnumerator()
        {
            return _options.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator returns the same list enumerator, for code that uses plain
        /// IEnumerable.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public class CollectorOption
    {
        private readonly string _name;
        private readonly string _value;

        public CollectorOption(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
