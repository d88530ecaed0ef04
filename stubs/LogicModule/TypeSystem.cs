// Stand-in of the logic engine's LogicModule SDK (LogicModule.ObjectModel.TypeSystem): the value
// objects behind a node's ports and the type service that creates them, with only the members
// that the node calls.
using System;
using System.Globalization;

namespace LogicModule.ObjectModel.TypeSystem
{
    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
    }

    public interface IValueObject
    {
        string Name { get; }
        event EventHandler<ValueChangedEventArgs> ValueSet;
    }

    public abstract class ValueObject<T> : IValueObject
    {
        private T value;

        /// <summary>
        /// A default is the start value: it is not marked as set and raises nothing.
        /// </summary>
        protected ValueObject(string name, object defaultValue)
        {
            Name = name;
            if (defaultValue != null)
            {
                value = defaultValue is T typed ? typed : (T)Convert.ChangeType(defaultValue, typeof(T), CultureInfo.InvariantCulture);
                HasValue = true;
            }
        }

        public string Name { get; }
        public bool HasValue { get; private set; }
        public bool WasSet { get; set; }
        public event EventHandler<ValueChangedEventArgs> ValueSet;

        /// <summary>
        /// Setting the value marks it as set and reports the old value (null while there was
        /// none) and the new one.
        /// </summary>
        public T Value
        {
            get { return value; }
            set
            {
                object old = HasValue ? (object)this.value : null;
                this.value = value;
                HasValue = true;
                WasSet = true;
                ValueSet?.Invoke(this, new ValueChangedEventArgs(old, value));
            }
        }

        public static implicit operator T(ValueObject<T> valueObject)
        {
            return valueObject.Value;
        }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
    }

    public class ByteValueObject : ValueObject<byte>
    {
        public ByteValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
    }

    public class IntValueObject : ValueObject<int>
    {
        public IntValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
        public int MinValue { get; set; } = int.MinValue;
        public int MaxValue { get; set; } = int.MaxValue;
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
    }

    public class StringValueObject : ValueObject<string>
    {
        public StringValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
    }

    public class EnumValueObject : ValueObject<string>
    {
        public EnumValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
    }

    public class AnyValueObject : ValueObject<object>
    {
        public AnyValueObject(string name, object defaultValue = null) : base(name, defaultValue) { }
    }

    public interface ITypeService
    {
        StringValueObject CreateString(string type, string name, string defaultValue = null);
        IntValueObject CreateInt(string type, string name, int? defaultValue = null);
        BoolValueObject CreateBool(string type, string name, bool? defaultValue = null);
        DoubleValueObject CreateDouble(string type, string name, double? defaultValue = null);
        EnumValueObject CreateEnum(string type, string name, string[] allowedValues, string defaultValue);
        AnyValueObject CreateAny(string type, string name);
        IValueObject CreateValueObject(string portType, string name, object defaultValue = null);
    }
}
