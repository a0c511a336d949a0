/*
 * Type converter for integer properties in a property grid. Values are shown as "0x" plus
 * uppercase hex, and text typed back is parsed to a long by parse2IntVal and then narrowed to the
 * property's own integer type.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace bravelia.Helpers
{
    /// <summary>
    /// Shows integer properties as hex ("0x1A") and reads decimal or "0x" hex text back.
    /// </summary>
    public class TCHexType : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is not string str)
                return base.ConvertFrom(context, culture, value);
            long v = str.parse2IntVal();
            // Without a context the value stays a long; a nullable property such as int? is
            // converted as int.
            var type = context?.PropertyDescriptor?.PropertyType ?? typeof(long);
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(type))
            {
                // Narrowing is unchecked and keeps the low bits: 511 (0x1FF) on a byte property
                // becomes 255, and -1 on a uint property becomes 4294967295.
                case TypeCode.Byte: return unchecked((byte)v);
                case TypeCode.SByte: return unchecked((sbyte)v);
                case TypeCode.UInt16: return unchecked((ushort)v);
                case TypeCode.Int16: return unchecked((short)v);
                case TypeCode.UInt32: return unchecked((uint)v);
                case TypeCode.Int32: return unchecked((int)v);
                case TypeCode.UInt64: return unchecked((ulong)v);
                default: return v;
            }
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only primitive values are formatted here: 26 gives "0x1A", an int of -1 gives
            // "0xFFFFFFFF", and other values go to the base converter.
            if (destinationType == typeof(string) && value is IFormattable f && value.GetType().IsPrimitive)
                return "0x" + f.ToString("X", CultureInfo.InvariantCulture);
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
