using System;
using System.Globalization;

namespace WAUMod
{
    /// <summary>
    /// A revision or dotted version of an add-on, such as "1234" or "1.2.3".
    /// </summary>
    internal class VersionNumber
    {
        /// <summary>
        /// Stands for an add-on whose version is unknown; it is older than every parsed version.
        /// </summary>
        public static readonly VersionNumber NO_VERSION = new VersionNumber("-", new Int32[0]);

        private readonly String _text;
        private readonly Int32[] _numbers;

        private VersionNumber(String text, Int32[] numbers)
        {
            _text = text;
            _numbers = numbers;
        }

        /// <summary>
        /// The first number of the version: the revision.
        /// </summary>
        public Int32 Major
        {
            get
            {
                return _numbers.Length > 0 ? _numbers[0] : 0;
            }
        }

        /// <summary>
        /// Parses numbers separated by dots.
        /// </summary>
        public static VersionNumber Parse(String text)
        {
            String[] parts = text.Split('.');
            Int32[] numbers = new Int32[parts.Length];
            for (Int32 i = 0; i < parts.Length; i++)
                numbers[i] = Int32.Parse(parts[i], CultureInfo.InvariantCulture);
            return new VersionNumber(text, numbers);
        }

        /// <summary>
        /// Compares number by number; where one version is the start of the other, the shorter one is older.
        /// </summary>
        private static Int32 Compare(VersionNumber a, VersionNumber b)
        {
            for (Int32 i = 0; i < a._numbers.Length && i < b._numbers.Length; i++)
                if (a._numbers[i] != b._numbers[i])
                    return a._numbers[i].CompareTo(b._numbers[i]);
            return a._numbers.Length.CompareTo(b._numbers.Length);
        }

        public static Boolean operator >(VersionNumber a, VersionNumber b)
        {
            return Compare(a, b) > 0;
        }

        public static Boolean operator <(VersionNumber a, VersionNumber b)
        {
            return Compare(a, b) < 0;
        }

        public override String ToString()
        {
            return _text;
        }
    }
}
