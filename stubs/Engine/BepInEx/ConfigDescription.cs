// Stand-in for BepInEx's config descriptions: a setting's help text and the values it accepts.
using System;

namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) => ValueType = valueType;

    public Type ValueType { get; }

    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    // One comment line for the .cfg file.
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ConfigFile.ToText(MinValue)} to {ConfigFile.ToText(MaxValue)}";
}
