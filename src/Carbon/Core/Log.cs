using System;

namespace Carbon.Core
{
    /// <summary>
    /// Error log written to standard error, one line per message, tagged with its channel.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The subsystem a message comes from.
        /// </summary>
        public enum Channel
        {
            Network,
            Attributes,
            Steam,
            Client,
        }

        /// <summary>
        /// Formats with string.Format when args are given; text that does not format is written
        /// as it is. Never throws.
        /// </summary>
        public static void Error(Channel channel, string format, params object[] args)
        {
            try
            {
                string text = format;
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        text = string.Format(format, args);
                    }
                    catch (FormatException)
                    {
                        text = format;
                    }
                }

                Console.Error.WriteLine("[Error][{0}] {1}", channel, text);
            }
            catch (Exception)
            {
                // Logging must never take down its caller.
            }
        }
    }
}
