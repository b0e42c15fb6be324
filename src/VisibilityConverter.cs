/*
 * WPF value converters for one-way bindings that map counts, flags and numbers to visibility,
 * scaled sizes and inverted booleans; every ConvertBack throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Microsoft.Samples.Kinect.KinectExplorer
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible for zero or negative integers, so an empty count shows the element; a
            // non-int value throws on the cast.
            return ((int)value <= 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-null ConverterParameter inverts the result: true with no parameter is
            // Visible, true with a parameter is Collapsed, and a non-bool value counts as false.
            return ((value is bool && (bool)value) ^ parameter != null) ?
                Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

	public class DoubleScalerConverter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			// Multiplies the bound value by the parameter; an unsupported type for either one
			// yields 0, and 2 scaled by "0.5" gives 1.
			double returnValue = ObjectToDouble(value, 0.0);
			double scaleValue = ObjectToDouble(parameter, 0.0);
			return returnValue * scaleValue;
		}

		public object ConvertBack(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		internal static double ObjectToDouble(object value, double fallbackValue)
		{
			double convertedDouble = fallbackValue;

			if (value is int)
			{
				convertedDouble = (int)value;
			}
			else if (value is double)
			{
				convertedDouble = (double)value;
			}
			else if (value is string)
			{
                // Strings are parsed with the invariant culture, so "0.5" works under any UI
                // culture; text that does not parse throws.
                convertedDouble = (double)System.ComponentModel.TypeDescriptor.GetConverter(typeof(double)).ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
			}

			return convertedDouble;
		}
	}

	public class BoolToInverseBoolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			// Expects a bool; any other value throws on the cast.
			return !((bool)value);
		}

		public object ConvertBack(object value, Type targetType,
			object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
