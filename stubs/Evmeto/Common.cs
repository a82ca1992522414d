// Stand-in for the maker's integration-module SDK: value conversion, filters and PowerShell literals.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace Evmeto.IntegrationModule.Common
{
    public class ValueConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public T Convert<T>(object value)
        {
            if (value is PSObject psObject)
            {
                value = psObject.BaseObject;
            }
            if (value == null || value is DBNull)
            {
                return default(T);
            }
            if (value is T same)
            {
                return same;
            }

            var type = typeof(T);
            var text = value as string;
            object result;
            if (type == typeof(string))
            {
                result = value is IFormattable formattable ? formattable.ToString(null, Invariant) : value.ToString();
            }
            else if (type == typeof(bool))
            {
                result = text == null ? System.Convert.ToDouble(value, Invariant) != 0
                    : bool.TryParse(text, out var flag) ? flag : double.Parse(text, Invariant) != 0;
            }
            else if (type == typeof(Guid))
            {
                result = Guid.Parse(value.ToString());
            }
            else if (type == typeof(DateTime) && text != null)
            {
                result = DateTime.Parse(text, Invariant, DateTimeStyles.RoundtripKind);
            }
            else if (type.IsEnum)
            {
                result = Enum.Parse(type, text, true);
            }
            else
            {
                result = System.Convert.ChangeType(value, type, Invariant);
            }
            return (T)result;
        }
    }

    public enum FilterOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains,
        NotContains,
        After,
        Before
    }

    public class FilterDescriptor
    {
        public string Name { get; set; }
        public FilterOperator Operator { get; set; }
        public object Value { get; set; }
    }

    public class FilterDescriptorParser
    {
        private readonly ValueConverter _converter = new ValueConverter();

        // Reads a filter object such as [pscustomobject]@{ Name = ...; Operator = ...; Value = ... }.
        public FilterDescriptor ParseFilter(PSObject filter)
        {
            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }
            var value = filter.Properties["Value"]?.Value;
            return new FilterDescriptor
            {
                Name = _converter.Convert<string>(Read(filter, "Name")),
                Operator = _converter.Convert<FilterOperator>(Read(filter, "Operator")),
                Value = value is PSObject psObject ? psObject.BaseObject : value
            };
        }

        private static object Read(PSObject filter, string name)
        {
            var value = filter.Properties[name]?.Value;
            if (value == null)
            {
                throw new ArgumentException($"The filter has no '{name}' property.");
            }
            return value;
        }
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }

    // Writes a value as a PowerShell literal, e.g. string.Format(provider, "{0}", value).
    public class PowerShellFormatProvider : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (arg is PSObject psObject)
            {
                arg = psObject.BaseObject;
            }
            switch (arg)
            {
                case null:
                case DBNull _:
                    return "$null";
                case bool flag:
                    return flag ? "$true" : "$false";
                case DateTime date:
                    return "[datetime]'" + date.ToString("o", CultureInfo.InvariantCulture) + "'";
                case IFormattable number when arg.GetType().IsPrimitive || arg is decimal:
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + CodeGeneration.EscapeSingleQuotedStringContent(arg.ToString()) + "'";
            }
        }
    }
}

namespace Evmeto.IntegrationModule.Common.Extensions
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsType(this object value, Type type)
        {
            var unwrapped = value is PSObject psObject ? psObject.BaseObject : value;
            return type.IsInstanceOfType(unwrapped);
        }

        public static string GetValueOrDefault(this IDictionary<string, string> dictionary, string key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : null;
        }
    }
}
