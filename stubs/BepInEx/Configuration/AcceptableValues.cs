// Stand-in for the mod loader's value constraints (BepInEx.Configuration: AcceptableValueBase,
// AcceptableValueRange<T>). Written from the plug-in's calls.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        /// <summary>Type of the values this constraint accepts.</summary>
        public Type ValueType { get; }

        /// <summary>Returns the value itself when valid, else the nearest valid value.</summary>
        public abstract object Clamp(object value);
        /// <summary>The "# ..." comment line written above the setting.</summary>
        public abstract string ToDescriptionString();

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is smaller than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (!(value is T v)) return MinValue;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
    }
}
