// Stand-in for DevExpress.XamarinForms.Core.Filtering: criteria that DXCollectionView evaluates against its items.
using System;
using System.Collections;
using System.Linq;

namespace DevExpress.XamarinForms.Core.Filtering
{
    public abstract class CriteriaOperator
    {
        /// <summary>Parses the constants "true" and "false", the criteria that the apps parse.</summary>
        public static CriteriaOperator Parse(string criteria)
        {
            if (bool.TryParse(criteria?.Trim(), out var value))
                return new ConstantOperator(value);
            throw new ArgumentException("Unsupported criteria: " + criteria, nameof(criteria));
        }

        public abstract bool Fits(object item);

        /// <summary>The item's property value converted to the operand's type, for comparison.</summary>
        protected static bool PropertyEquals(object item, string property, object value)
        {
            var actual = item?.GetType().GetProperty(property)?.GetValue(item);
            if (actual == null || value == null)
                return actual == null && value == null;
            if (actual.GetType() != value.GetType() && value is IConvertible)
                value = Convert.ChangeType(value, actual.GetType());
            return Equals(actual, value);
        }
    }

    internal sealed class ConstantOperator : CriteriaOperator
    {
        private readonly bool _value;
        public ConstantOperator(bool value) => _value = value;
        public override bool Fits(object item) => _value;
    }

    /// <summary>Equality of an item's property with a value.</summary>
    public class BinaryOperator : CriteriaOperator
    {
        private readonly string _property;
        private readonly object _value;

        public BinaryOperator(string propertyName, object value)
        {
            _property = propertyName;
            _value = value;
        }

        public override bool Fits(object item) => PropertyEquals(item, _property, _value);
    }

    /// <summary>An item's property is one of the values.</summary>
    public class InOperator : CriteriaOperator
    {
        private readonly string _property;
        private readonly object[] _values;

        public InOperator(string propertyName, IEnumerable values)
        {
            _property = propertyName;
            _values = values.Cast<object>().ToArray();
        }

        public override bool Fits(object item) => _values.Any(value => PropertyEquals(item, _property, value));
    }
}
