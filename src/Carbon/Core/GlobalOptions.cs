using System.Collections.Generic;

namespace Carbon.Core
{
    /// <summary>
    /// Process-wide raw options looked up by name, such as "lan.allow_incompatible".
    /// </summary>
    public static class GlobalOptions
    {
        public static readonly OptionTable Raw = new OptionTable();

        /// <summary>
        /// Options by name; a lookup of a name that was never set gives the caller's default.
        /// </summary>
        public class OptionTable
        {
            private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

            public void Set(string name, string value)
            {
                lock (mValues)
                {
                    mValues[name] = value;
                }
            }

            /// <summary>
            /// "true"/"false" in any case, or "1"/"0"; anything else gives the default.
            /// </summary>
            public bool GetBool(string name, bool defaultValue)
            {
                string text;
                lock (mValues)
                {
                    if (!mValues.TryGetValue(name, out text))
                    {
                        return defaultValue;
                    }
                }

                bool result;
                if (bool.TryParse(text, out result))
                {
                    return result;
                }

                return text == "1" ? true : text == "0" ? false : defaultValue;
            }
        }
    }
}
