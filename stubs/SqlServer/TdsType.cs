// SQL Server 替身(stand-in)，仅供测试与示例使用：TDS数据类型(TYPE_INFO)与值的读写。
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// 列或参数的TDS类型
    /// </summary>
    internal sealed class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F, NVarChar = 0xE7, VarBinary = 0xA5;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly byte _code, _precision, _scale;
        private readonly int _length;

        public TdsType(byte code, int length, byte precision = 0, byte scale = 0)
        {
            _code = code;
            _length = length;
            _precision = precision;
            _scale = scale;
        }

        private bool IsVar => _code == NVarChar || _code == VarBinary;
        private bool IsPlp => IsVar && _length == 0xFFFF;

        /// <summary>
        /// 由SQLite的声明类型(没有时由列的值)确定结果列的类型
        /// </summary>
        public static TdsType ForColumn(string decltype, IEnumerable<object> values)
        {
            Match m = Regex.Match(decltype ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+))?)?");
            string name = m.Groups[1].Value.ToLowerInvariant();
            bool money = name.Contains("money");
            bool int32 = values.All(v => v == null || (v is long l && l >= int.MinValue && l <= int.MaxValue));
            // Declared smallint and tinyint columns come back as 4-byte int, or 8-byte when a
            // value exceeds the int range. SQL Server reports each column with its own declared
            // width.
            if (name.Contains("int") && name != "bigint")
                return new TdsType(IntN, int32 ? 4 : 8);
            if (name == "bigint")
                return new TdsType(IntN, 8);
            if (name == "bit")
                return new TdsType(BitN, 1);
            if (name == "float" || name == "real" || name == "double")
                return new TdsType(FltN, 8);
            // Money columns are sent as decimal(19,4), not as the money type SQL Server uses.
            if (name == "decimal" || name == "numeric" || money)
                return new TdsType(DecimalN, 17,
                    byte.Parse(m.Groups[2].Success ? m.Groups[2].Value : money ? "19" : "18"),
                    byte.Parse(m.Groups[3].Success ? m.Groups[3].Value : money ? "4" : "0"));
            // Every date or time type is sent as 8-byte datetime here. SQL Server keeps date, time
            // and datetime2 as their own types and precisions.
            if (name.Contains("date") || name.Contains("time"))
                return new TdsType(DateTimeN, 8);
            // Text columns always come back as nvarchar(max), whatever length was declared. For
            // example, the nvarchar(50) column of the example table arrives as nvarchar(max),
            // while SQL Server reports nvarchar(50).
            if (name.Contains("char") || name.Contains("text") || values.Any(v => v is string))
                return new TdsType(NVarChar, 0xFFFF);
            if (name.Contains("binary") || name == "blob" || name == "image" || values.Any(v => v is byte[]))
                return new TdsType(VarBinary, 0xFFFF);
            if (values.Any(v => v is double))
                return new TdsType(FltN, 8);
            return new TdsType(IntN, int32 ? 4 : 8);
        }

        /// <summary>
        /// 读取参数的TYPE_INFO
        /// </summary>
        public static TdsType Read(BinaryReader r)
        {
            byte code = r.ReadByte();
            switch (code)
            {
                case IntN:
                case BitN:
                case FltN:
                case DateTimeN:
                    return new TdsType(code, r.ReadByte());
                case DecimalN:
                case NumericN:
                    return new TdsType(DecimalN, r.ReadByte(), r.ReadByte(), r.ReadByte());
                case NVarChar:
                    TdsType text = new TdsType(code, r.ReadUInt16());
                    r.ReadBytes(Collation.Length);
                    return text;
                case VarBinary:
                    return new TdsType(code, r.ReadUInt16());
                default:
                    // Parameter types not listed, such as uniqueidentifier, datetime2 or money,
                    // are refused by this stub. SQL Server accepts them.
                    throw new NotSupportedException("The stand-in does not serve the parameter type 0x" + code.ToString("X2"));
            }
        }

        /// <summary>
        /// 写入TYPE_INFO
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(_code);
            if (IsVar) w.Write((ushort)_length); else w.Write((byte)_length);
            if (_code == DecimalN) { w.Write(_precision); w.Write(_scale); }
            if (_code == NVarChar) w.Write(Collation);
        }

        /// <summary>
        /// 读取参数的值：long、bool、double、decimal、DateTime、string、byte[]或null
        /// </summary>
        public object ReadValue(BinaryReader r)
        {
            byte[] data;
            if (IsPlp)
            {
                data = null;
                if (r.ReadUInt64() != ulong.MaxValue)
                {
                    MemoryStream chunks = new MemoryStream();
                    for (uint n; (n = r.ReadUInt32()) > 0;) chunks.Write(r.ReadBytes((int)n));
                    data = chunks.ToArray();
                }
            }
            else
            {
                int length = IsVar ? r.ReadUInt16() : r.ReadByte();
                data = (IsVar ? length == 0xFFFF : length == 0) ? null : r.ReadBytes(length);
            }
            if (data == null) return null;

            switch (_code)
            {
                case IntN:
                    return data.Length == 1 ? data[0] : data.Length == 2 ? BitConverter.ToInt16(data, 0)
                        : data.Length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
                case BitN:
                    return data[0] != 0;
                case FltN:
                    return data.Length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case DecimalN:
                    int[] bits = new int[4];
                    Buffer.BlockCopy(data, 1, bits, 0, data.Length - 1);
                    return new SqlDecimal(_precision, _scale, data[0] == 1, bits).Value;
                case DateTimeN:
                    return BaseDate.AddDays(BitConverter.ToInt32(data, 0)).AddTicks(BitConverter.ToUInt32(data, 4) * TimeSpan.TicksPerSecond / 300);
                case NVarChar:
                    return Encoding.Unicode.GetString(data);
                default:
                    return data;
            }
        }

        /// <summary>
        /// 以本类型写入一个值(SQLite的值或参数的值)
        /// </summary>
        public void WriteValue(BinaryWriter w, object value)
        {
            if (value == null)
            {
                if (IsPlp) w.Write(ulong.MaxValue); else if (IsVar) w.Write((ushort)0xFFFF); else w.Write((byte)0);
                return;
            }

            byte[] data;
            switch (_code)
            {
                case IntN:
                    long l = Convert.ToInt64(value, Inv);
                    data = _length == 8 ? BitConverter.GetBytes(l) : _length == 4 ? BitConverter.GetBytes((int)l)
                        : _length == 2 ? BitConverter.GetBytes((short)l) : new[] { (byte)l };
                    break;
                case BitN:
                    data = new[] { Convert.ToInt64(value, Inv) != 0 ? (byte)1 : (byte)0 };
                    break;
                case FltN:
                    data = _length == 4 ? BitConverter.GetBytes(Convert.ToSingle(value, Inv)) : BitConverter.GetBytes(Convert.ToDouble(value, Inv));
                    break;
                case DecimalN:
                    SqlDecimal d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Math.Round(Convert.ToDecimal(value, Inv), _scale, MidpointRounding.AwayFromZero)), _precision, _scale);
                    data = new byte[_length];
                    data[0] = d.IsPositive ? (byte)1 : (byte)0;
                    Buffer.BlockCopy(d.Data, 0, data, 1, _length - 1);
                    break;
                case DateTimeN:
                    DateTime t = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, Inv), Inv);
                    long ticks = Math.Min((t.TimeOfDay.Ticks * 300 + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond, 300L * 86400 - 1);
                    data = BitConverter.GetBytes((t.Date - BaseDate).Days).Concat(BitConverter.GetBytes((uint)ticks)).ToArray();
                    break;
                case NVarChar:
                    data = Encoding.Unicode.GetBytes(value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value, Inv));
                    break;
                default:
                    data = value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, Inv));
                    break;
            }

            if (IsPlp)
            {
                w.Write((ulong)data.Length);
                if (data.Length > 0) { w.Write((uint)data.Length); w.Write(data); }
                w.Write(0u);
            }
            else
            {
                if (IsVar) w.Write((ushort)data.Length); else w.Write((byte)data.Length);
                w.Write(data);
            }
        }
    }
}
