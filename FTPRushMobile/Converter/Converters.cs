using System;
using System.Globalization;
using FTPRushCore;
using FTPRushCore.Models;
using Xamarin.Forms;

namespace FTPRushMobile.Converter
{
    /// <summary>
    /// A selected row gets the highlight colour
    /// </summary>
    public class BackGroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true is highlighted; null or a non-bool value gives white.
            return value is bool selected && selected ? Color.FromHex("CCE4F7") : Color.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A transfer's percent (0..1, null before it starts) as "NN%"
    /// </summary>
    public class PercentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed float, so 0.42f shows "42%". Null, or a double, shows
            // "0%".
            return string.Format("{0:0}%", ((value as float?) ?? 0) * 100);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The progress bar shows while the transfer runs
    /// </summary>
    public class TransferItemToProgressVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as TransferItem;
            // The bar is also visible in the TryAgain state; null hides it.
            return item != null && (item.TransferState == TransferState.Running || item.TransferState == TransferState.TryAgain);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A transfer's icon by its direction
    /// </summary>
    public class TransferItemToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as TransferItem;
            if (item == null)
            {
                return null;
            }
            // The image name is the enum member's name in lower case. Renaming a member changes
            // which embedded image is looked up.
            return ImageSource.FromResource("FTPRushMobile.Images." + item.GetTransferType().ToString().ToLowerInvariant() + ".png");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A server's icon by its protocol
    /// </summary>
    public class ServerToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var server = value as Server;
            if (server == null)
            {
                return null;
            }
            // The image name is the protocol's enum name in lower case. Each protocol needs a
            // matching embedded image.
            return ImageSource.FromResource("FTPRushMobile.Images." + server.Protocol.ToString().ToLowerInvariant() + ".png");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A file row's icon: "..", folder, or file
    /// </summary>
    public class RushFileInfoToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var info = value as RushFileInfo;
            if (info == null)
            {
                return null;
            }
            // ".." is tested first, so the parent entry gets the up icon even when it is marked as
            // a folder.
            string image = info.Name == ".." ? "up.png" : info.Dir ? "folder.png" : "file.png";
            return ImageSource.FromResource("FTPRushMobile.Images." + image);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A file's size; nothing for a folder
    /// </summary>
    public class SizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var info = value as RushFileInfo;
            // A folder shows blank whatever its Size holds.
            return info == null || info.Dir ? string.Empty : info.Size.FormatBytes();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A file's last write time; nothing for ".."
    /// </summary>
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var info = value as RushFileInfo;
            // DateTime.MinValue stands for an unknown time and shows blank. The format is year
            // first with a 24-hour clock, and ':' becomes the current culture's time separator.
            return info == null || info.Name == ".." || info.LastWriteTime == DateTime.MinValue ? string.Empty : info.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Every row but ".." can be selected
    /// </summary>
    public class RushFileInfoToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var info = value as RushFileInfo;
            // Null counts as not selectable.
            return info != null && info.Name != "..";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class NegateBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both directions negate, so the converter serves two-way bindings. A null or non-bool
            // value throws.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
