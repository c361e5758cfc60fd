// Stand-in for Grasshopper (inside Rhino 8): the data types ("goo") parameters carry, written for this project's callers.
using System.Collections;
using System.Globalization;
using System.Numerics;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string TypeName { get; }
        IGH_Goo Duplicate();
        /// <summary>The plain value a script sees.</summary>
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo()
        {
        }

        protected GH_Goo(T value)
        {
            Value = value;
        }

        public virtual T Value { get; set; }

        public virtual bool IsValid => Value != null;

        public abstract string TypeName { get; }

        public abstract IGH_Goo Duplicate();

        public virtual object ScriptVariable() => Value;

        public abstract bool CastFrom(object source);

        public virtual bool CastTo<Q>(out Q target)
        {
            if (Value is Q q)
            {
                target = q;
                return true;
            }
            target = default;
            return false;
        }

        public abstract bool Read(GH_IReader reader);

        public override string ToString() => Value == null ? "<null>" : Convert.ToString(Value, CultureInfo.InvariantCulture);

        /// <summary>The plain value inside a goo, or the source itself.</summary>
        protected static object Unwrap(object source) => source is IGH_Goo goo ? goo.ScriptVariable() : source;
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number()
        {
        }

        public GH_Number(double value) : base(value)
        {
        }

        public override bool IsValid => !double.IsNaN(Value);
        public override string TypeName => "Number";
        public override IGH_Goo Duplicate() => new GH_Number(Value);

        public override bool CastFrom(object source)
        {
            switch (Unwrap(source))
            {
                case double d: Value = d; return true;
                case float f: Value = f; return true;
                case int i: Value = i; return true;
                case long l: Value = l; return true;
                case decimal m: Value = (double)m; return true;
                case BigInteger b: Value = (double)b; return true;
                case bool b: Value = b ? 1 : 0; return true;
                case string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double p):
                    Value = p;
                    return true;
                default: return false;
            }
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetDouble("number");
            return true;
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer()
        {
        }

        public GH_Integer(int value) : base(value)
        {
        }

        public override string TypeName => "Integer";
        public override IGH_Goo Duplicate() => new GH_Integer(Value);

        public override bool CastFrom(object source)
        {
            object v = Unwrap(source);
            if (v is string s)
            {
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    Value = i;
                    return true;
                }
                if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) return false;
                v = parsed;
            }
            switch (v)
            {
                case int i: Value = i; return true;
                case bool b: Value = b ? 1 : 0; return true;
                case long or BigInteger or double or float or decimal:
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    if (double.IsNaN(d) || Math.Abs(d) > int.MaxValue) return false;
                    Value = (int)Math.Round(d);
                    return true;
                default: return false;
            }
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetInt32("number");
            return true;
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String()
        {
        }

        public GH_String(string value) : base(value)
        {
        }

        public override string TypeName => "Text";
        public override IGH_Goo Duplicate() => new GH_String(Value);

        public override bool CastFrom(object source)
        {
            object v = Unwrap(source);
            if (v == null) return false;
            Value = v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
            return true;
        }

        public override string ToString() => Value ?? "";

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetString("text");
            return true;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean()
        {
        }

        public GH_Boolean(bool value) : base(value)
        {
        }

        public override string TypeName => "Boolean";
        public override IGH_Goo Duplicate() => new GH_Boolean(Value);

        public override bool CastFrom(object source)
        {
            object v = Unwrap(source);
            switch (v)
            {
                case bool b: Value = b; return true;
                case int or long or double or float or decimal or BigInteger:
                    Value = Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
                    return true;
                case string s:
                    switch (s.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "1": Value = true; return true;
                        case "false": case "no": case "0": Value = false; return true;
                    }
                    return false;
                default: return false;
            }
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetBoolean("boolean");
            return true;
        }
    }

    /// <summary>Any other value; written to an archive as its text.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper()
        {
        }

        public GH_ObjectWrapper(object value) : base(value)
        {
        }

        public override string TypeName => Value == null ? "Null" : Value.GetType().Name;
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(Value);

        public override bool CastFrom(object source)
        {
            object v = Unwrap(source);
            if (v == null) return false;
            Value = v;
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetString("text");
            return true;
        }
    }

    /// <summary>Wraps plain values (script results, component outputs) in the matching goo.</summary>
    internal static class GooConvert
    {
        internal static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case short or byte or sbyte or ushort: return new GH_Integer(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                case long l when l >= int.MinValue && l <= int.MaxValue: return new GH_Integer((int)l);
                case BigInteger b when b >= int.MinValue && b <= int.MaxValue: return new GH_Integer((int)b);
                case long or BigInteger or double or float or decimal or uint or ulong:
                    return new GH_Number(value is BigInteger big ? (double)big : Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case string s: return new GH_String(s);
                default: return new GH_ObjectWrapper(value);
            }
        }

        /// <summary>The items of a list result (not a string), or the value alone.</summary>
        internal static IEnumerable<object> Items(object value)
        {
            if (value is IEnumerable list && value is not string && value is not IGH_Goo)
                return list.Cast<object>();
            return new[] { value };
        }
    }
}
