/*
 * Small conversion helpers that return a caller-supplied fallback instead of failing on null or
 * unconvertible input.
 */
using System;
using System.IO;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 数值转换
    /// </summary>
    public static class DigitalConvert
    {
        /// <summary>
        /// 转为整数，不能转换时返回 fallback
        /// </summary>
        public static int ToInt(object value, int fallback)
        {
            try
            {
                // A double is rounded to even, so 2.5 gives 2, but the string "2.5" throws
                // FormatException and returns fallback. Exception types not listed below still
                // propagate.
                return value == null ? fallback : Convert.ToInt32(value);
            }
            catch (FormatException)
            {
                return fallback;
            }
            catch (OverflowException)
            {
                return fallback;
            }
            catch (InvalidCastException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// 转为字符串，null 时返回 fallback
        /// </summary>
        public static string ToString(object value, string fallback)
        {
            // An object whose ToString returns null yields null, not fallback.
            return value == null ? fallback : value.ToString();
        }

        public static Stream BytesToStream(byte[] bytes)
        {
            // The stream wraps the array without copying it, so later changes to the array show
            // through the stream.
            return new MemoryStream(bytes);
        }
    }
}
