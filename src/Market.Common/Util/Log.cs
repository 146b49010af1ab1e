using System;

namespace EvmeTor.Market.Common.Util
{
    public static class Log
    {
        public static void i(string tag, string msg)
        {
            Write("I", tag, msg);
        }

        public static void e(string tag, string msg)
        {
            Write("E", tag, msg);
        }

        /// <summary>
        /// Goes to Console, so whatever Console.SetOut installed receives it. Times are local, to
        /// the millisecond.
        /// </summary>
        private static void Write(string level, string tag, string msg)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level}/{tag}: {msg}");
        }
    }
}
