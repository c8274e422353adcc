/*
 * Formats a byte count with binary units: under 1024 as bytes, otherwise divided by 1024 until
 * below 1024 or at TB.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NorneTec.MailRelay.Manager
{
    /// <summary>A byte count as text (e.g. "512 B", "1.4 MB"); also a converter for size columns.</summary>
    public sealed class SizeConverter : IValueConverter
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        public static string Format(long bytes)
        {
            if (bytes < 1024) return bytes.ToString(CultureInfo.CurrentCulture) + " B";
            double value = bytes;
            int unit = -1;
            // For 1,500,000 bytes, 1464.8 KB is still 1024 or more, so a second division gives
            // 1.43, shown as "1.4 MB"; past TB the number just grows.
            do { value /= 1024; unit++; } while (value >= 1024 && unit < Units.Length - 1);
            return value.ToString(value < 10 ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + Units[unit];
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value shows as empty text.
            return value == null ? "" : Format(System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
