// Stand-in for the host's editable properties (BelneLia.Hydraulics.Data): the settings and status a solver shows the host.
using System.Collections.Generic;

namespace BelneLia.Hydraulics.Data
{
    /// <summary>Raised after a property's value changed, with the old value as a double.</summary>
    public delegate void ValueChangeHandler(object sender, double oldValue);

    public abstract class Property
    {
        public string Description { get; set; }
        public string VarType { get; set; }
        public event ValueChangeHandler AfterValueChanged;

        protected void OnValueChanged(double oldValue)
        {
            AfterValueChanged?.Invoke(this, oldValue);
        }
    }

    public class Properties : List<Property>
    {
    }

    public class IntegerProperty : Property
    {
        private int mValue;

        public IntegerProperty()
        {
        }

        public IntegerProperty(int value, int defaultValue)
        {
            mValue = value;
            DefaultValue = defaultValue;
        }

        public int DefaultValue { get; }

        public int Value
        {
            get { return mValue; }
            set { int old = mValue; mValue = value; OnValueChanged(old); }
        }
    }

    public class RealProperty : Property
    {
        private double mValue;

        public double Value
        {
            get { return mValue; }
            set { double old = mValue; mValue = value; OnValueChanged(old); }
        }
    }

    public class StringProperty : Property
    {
        private string mValue = "";

        public string Value
        {
            get { return mValue; }
            set { mValue = value; OnValueChanged(double.NaN); }
        }
    }

    public class BooleanProperty : Property
    {
        private bool mValue;

        public BooleanProperty(bool value)
        {
            mValue = value;
        }

        public bool Value
        {
            get { return mValue; }
            set { bool old = mValue; mValue = value; OnValueChanged(old ? 1.0 : 0.0); }
        }
    }

    /// <summary>The choices of an enumerated property: value and label.</summary>
    public class EnumValues : Dictionary<int, string>
    {
    }

    public class EnumProperty : Property
    {
        private int mValue;

        public EnumProperty(EnumValues values, int value)
        {
            Values = values;
            mValue = value;
        }

        public EnumValues Values { get; }

        public int Value
        {
            get { return mValue; }
            set { int old = mValue; mValue = value; OnValueChanged(old); }
        }
    }
}
