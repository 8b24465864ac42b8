/*
 * Holds one scan result row as a table of arbitrary keys. Values are read back either as strings
 * or as numbers. A numeric read parses the value under one key and caches the result, even a
 * failed one, under a second key chosen by the caller. The cache lives in the same Data table, so
 * the cache key must differ from the string key and be used with only one numeric type, because a
 * cached entry is cast to double? or int? on later reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One row of the result of a scan.
    /// 
    /// Values can be read as strings, or parsed as numbers.  Parsed numbers are cached 
    /// in the same table under a separate key.  
    /// </summary>
    public class RowData
    {
        /// <summary>
        /// All of the pieces of data this object knows about.  
        /// 
        /// The keys can be any non-null value.  
        /// </summary>
        public readonly Dictionary<object, object> Data = new Dictionary<object, object>();

        /// <summary>
        /// Any stored value, string or not, goes through ToString; ifNotFound is returned only when
        /// the key is absent.
        /// </summary>
        public string GetAsString(object StringKey, string ifNotFound = "")
        {
            if (Data.ContainsKey(StringKey))
            {
                return Data[StringKey].ToString();
            }
            return ifNotFound;
        }

        public double? GetAsDouble(object StringKey, object CacheKey)
        {
            // A cached entry wins even when it holds null, so a value that failed to parse once is
            // not parsed again.
            if (Data.ContainsKey(CacheKey))
            {
                return (double?)Data[CacheKey];
            }
            double? tmp = null;
            double parsed;
            if (Data.ContainsKey(StringKey) &&
                Double.TryParse(Data[StringKey].ToString(), out parsed))
            {
                tmp = parsed;
            }
            // For example, "12.5" under StringKey stores 12.5 under CacheKey; a missing or
            // non-numeric value stores null.
            Data[CacheKey] = tmp;
            return tmp;
        }

        public double GetAsDouble(object StringKey, object CacheKey, double defaultValue)
        {
            double? result = GetAsDouble(StringKey, CacheKey);
            return result.HasValue ? result.Value : defaultValue;
        }

        public int? GetAsInt(object StringKey, object CacheKey)
        {
            // Same rule as GetAsDouble but with Int32.TryParse, so "12.5" gives null here.
            if (Data.ContainsKey(CacheKey))
            {
                return (int?)Data[CacheKey];
            }
            int? tmp = null;
            int parsed;
            if (Data.ContainsKey(StringKey) &&
                Int32.TryParse(Data[StringKey].ToString(), out parsed))
            {
                tmp = parsed;
            }
            Data[CacheKey] = tmp;
            return tmp;
        }

        public int GetAsInt(object StringKey, object CacheKey, int defaultValue)
        {
            int? result = GetAsInt(StringKey, CacheKey);
            return result.HasValue ? result.Value : defaultValue;
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder("RowData(");
            bool first = true;
            foreach (KeyValuePair<object, object> d in Data)
            {
                if (first)
                    first = false;
                else
                    result.Append("; ");
                // Non-string keys and values get their type name in brackets, so key "Price" with
                // a double 1.5 prints "Price => [Double]1.5"; entries are joined with "; ".
                if (!(d.Key is string))
                {
                    result.Append('[');
                    result.Append(d.Key.GetType().Name);
                    result.Append(']');
                }
                result.Append(d.Key.ToString());
                result.Append(" => ");
                if (null == d.Value)
                {
                    result.Append("null");
                }
                else
                {
                    if (!(d.Value is string))
                    {
                        result.Append('[');
                        result.Append(d.Value.GetType().Name);
                        result.Append(']');
                    }
                    result.Append(d.Value.ToString());
                }
            }
            result.Append(')');
            return result.ToString();
        }
    }
}
