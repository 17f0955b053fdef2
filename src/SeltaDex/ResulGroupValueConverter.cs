/*
 * Turns a record's property list into a grouping key for a WPF view. The key is the Value of the
 * first Property whose Name equals the name passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SeltaDex
{
    /// <summary>
    /// Gives a record's group key: the Value of its property of the given name.
    /// </summary>
    public class ResulGroupValueConverter : IValueConverter
    {
        private readonly string propertyName;

        public ResulGroupValueConverter(string propertyName)
        {
            this.propertyName = propertyName;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Gives null when the bound value is not a sequence of Property, or when no property
            // has that name.
            return (value as IEnumerable<Property>)?.FirstOrDefault(p => p.Name == this.propertyName)?.Value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a two-way binding that writes back throws here.
            throw new NotSupportedException();
        }
    }
}
