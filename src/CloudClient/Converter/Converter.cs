/*
 * WPF value converters for bindings. Two turn a value into a Visibility: one collapses the element
 * and the other hides it while keeping its layout space. One formats a byte count as a short size
 * string. One shows an element only when a measured element is too narrow for its content. One
 * makes a two-way boolean binding that selects a mode when its parameter matches. Each converter
 * is independent, and only the mode converter supports converting back.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CloudClient.Converter
{
    /// <summary>
    /// Treats "empty" values as not visible: null, an int not above the threshold, a DateTime that
    /// is MinValue or falls in year 1970, false, and a null or empty string. Any other value,
    /// including objects of other types, is Visible.
    /// </summary>
    public sealed class GenericVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return System.Windows.Visibility.Collapsed;
            if (value is int)
            {
                int input = 0;
                // The threshold is used only when the parameter is a boxed int. A
                // ConverterParameter written as plain text in XAML is a string, so the threshold
                // stays 0.
                if (parameter != null && parameter is int)
                {
                    input = (int)parameter;
                }

                // The value must be strictly greater than the threshold. For example, value 5 with
                // parameter 5 gives Collapsed, and value 1 with no parameter gives Visible.
                if ((int)value > input)
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Collapsed;
            }
            if (value is DateTime)
            {
                if ((DateTime)value == DateTime.MinValue || ((DateTime)value).Year == 1970)
                    return System.Windows.Visibility.Collapsed;
                else
                    return System.Windows.Visibility.Visible;
            }
            if (value is bool && !(bool)value)
            {
                return System.Windows.Visibility.Collapsed;
            }
            if (value is string && string.IsNullOrEmpty((string)value))
            {
                return System.Windows.Visibility.Collapsed;
            }

            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Applies the same rules as GenericVisibilityConverter but returns Hidden instead of
    /// Collapsed, so the element still takes up layout space.
    /// </summary>
    public sealed class GenericVisibilityConverterToHidden : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return System.Windows.Visibility.Hidden;
            if (value is int)
            {
                int input = 0;
                if (parameter != null && parameter is int)
                {
                    input = (int)parameter;
                }

                if ((int)value > input)
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Hidden;
            }
            if (value is DateTime)
            {
                if ((DateTime)value == DateTime.MinValue || ((DateTime)value).Year == 1970)
                    return System.Windows.Visibility.Hidden;
                else
                    return System.Windows.Visibility.Visible;
            }
            if (value is bool && !(bool)value)
            {
                return System.Windows.Visibility.Hidden;
            }
            if (value is string && string.IsNullOrEmpty((string)value))
            {
                return System.Windows.Visibility.Hidden;
            }

            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Accepts only a boxed long or ulong. Any other type reaches the ulong unboxing cast.
    /// </summary>
    public class NumberToFileSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            long val;
            if (value is long)
            {
                val = (long)value;
            }
            else
            {
                val = (long)((ulong)value);
            }

            string[] suffix = { " B", " KB", " MB", " GB", " TB", " PB", " EB" };
            // Zero and negative sizes give an empty string rather than "0 B".
            if (val <= 0) return "";
            long abs = Math.Abs(val);
            // The unit index is the whole number of times 1024 fits as a power. For example, 1536
            // gives log base 1024 ≈ 1.06, so place is 1 (" KB"), and 1536 / 1024 = 1.5 gives "1.5
            // KB". 1000 gives place 0, so the result is "1000 B".
            int place = System.Convert.ToInt32(Math.Floor(Math.Log(abs, 1024)));
            double num = Math.Round(abs / Math.Pow(1024, place), 1);
            return (Math.Sign(val) * num).ToString() + suffix[place];
        }

        /// <summary>
        /// Lets code outside bindings reuse the formatting. The culture and parameter are passed as
        /// null because Convert does not read them.
        /// </summary>
        public string ConvertToString(long val)
        {
            return (string)Convert(val, typeof(string), null, null);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Expects the bound value to be the FrameworkElement itself, such as via a RelativeSource
    /// binding, not its text.
    /// </summary>
    public class TrimmedTextBlockVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return System.Windows.Visibility.Collapsed;
            ((System.Windows.FrameworkElement)value).Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // Visible only when the laid-out width is smaller than the wanted width, meaning the
            // content is cut off.
            if (((System.Windows.FrameworkElement)value).ActualWidth < ((System.Windows.FrameworkElement)value).DesiredSize.Width)
                return System.Windows.Visibility.Visible;
            else
                return System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Used like a radio group: each control binds the same property with its own mode as the
    /// parameter.
    /// </summary>
    public class ViewModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A checked control writes its parameter back to the source. An unchecked one returns
            // DoNothing, so clearing one option does not overwrite the mode just set by another.
            return (bool)value ? parameter : System.Windows.Data.Binding.DoNothing;
        }
    }
}
