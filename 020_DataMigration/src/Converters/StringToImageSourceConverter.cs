/*
 * Chooses an icon for a two-value WPF multi-binding: values[0] is an icon key or an image, and
 * values[1] is a selection state. A null key, one of seven folder keys or "icon_Computer" yields
 * the selected or plain directory or disk icon. "setting" yields a fixed icon, and any other value
 * passes through only if it already is an ImageSource. Icons come from application-level
 * resources, where FindResource throws when a key is missing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DataMigration.Converters
{
    public class StringToImageSourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var isSelected = false;
            // Only a second value whose text is exactly "Selected" turns on the selected variant;
            // null or any other text keeps the plain one. The values array needs at least two
            // entries.
            if (values[1] != null && values[1].ToString() == "Selected")
            {
                isSelected = true;
            }

            if (values[0] == null)
            {
                if (isSelected)
                {
                    return (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected");
                }
                else
                {
                    return (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                }
            }
            var key = values[0].ToString();
            switch (key)
            {
                // All seven folder keys, like a null key, share the same directory icon pair.
                case "icon_Video":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Desktop":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Document":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Downloads":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Music":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Picture":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Directory":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDirectorySelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDirectory");
                case "icon_Computer":
                    return isSelected ? (ImageSource)Application.Current.FindResource("NPFC_IconDiskSelected") : (ImageSource)Application.Current.FindResource("NPFC_IconDisk");
                // The settings icon has no selected variant, so the selection state is ignored
                // here.
                case "setting":
                    {
                        return (ImageSource)Application.Current.FindResource("setting");
                    }
                default:
                    // An unlisted string key is not an ImageSource, so it yields null; for example
                    // "icon_Foo" gives no image.
                    return values[0] as ImageSource;
            }
        }

        /// <summary>
        /// Conversion only runs one way; pushing a value back from the binding target throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
