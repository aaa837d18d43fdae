using System;
using System.Threading.Tasks;
using FTPRushCore.Settings;

namespace FTPRushCore
{
    public static class DoubleExtensions
    {
        private static readonly string[] _units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Human readable size, in the unit system of Setting.SizeType
        /// </summary>
        public static string FormatBytes(this long bytes)
        {
            return FormatSize(bytes);
        }

        public static string FormatSpeed(double bytesPerSecond)
        {
            return FormatSize(bytesPerSecond);
        }

        /// <summary>
        /// Byte mode prints the raw count with group separators. Otherwise the size is divided by
        /// 1000 (Decimal) or 1024 until it drops below one unit. For example, 1536 in binary mode
        /// gives "1.5 KB".
        /// </summary>
        private static string FormatSize(double size)
        {
            SizeType sizeType = Options.Setting.SizeType;
            if (sizeType == SizeType.Byte)
            {
                return string.Format("{0:N0} B", size);
            }

            double unit = sizeType == SizeType.Decimal ? 1000 : 1024;
            int index = 0;
            // The loop stops at PB, so larger sizes stay in PB, e.g. "2048 PB". Math.Abs lets
            // negative values scale as well.
            while (Math.Abs(size) >= unit && index < _units.Length - 1)
            {
                size /= unit;
                index++;
            }
            return index == 0 ? string.Format("{0:0} B", size) : string.Format("{0:0.##} {1}", size, _units[index]);
        }
    }

    public static class TaskExtensions
    {
        public static Task WithTimeout(this Task task, int milliseconds)
        {
            // WaitAsync throws TimeoutException once the time passes, but the wrapped task keeps
            // running.
            return task.WaitAsync(TimeSpan.FromMilliseconds(milliseconds));
        }
    }
}
