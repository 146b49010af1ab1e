using System.Text;

namespace EvmeTor.Market.Common.Util
{
    public static class TrafficDisplayUtil
    {
        /// <summary>
        /// The UTF-8 size of a text as B, KB or MB.
        /// </summary>
        public static string GetSizeDesc(string text)
        {
            double size = Encoding.UTF8.GetByteCount(text ?? string.Empty);
            if (size < 1024)
                return size + " B";
            if (size < 1024 * 1024)
                return (size / 1024).ToString("0.##") + " KB";
            return (size / (1024 * 1024)).ToString("0.##") + " MB";
        }
    }
}
