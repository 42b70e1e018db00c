using System;

namespace ODX.Core
{
	/// <summary>
	/// Conversions used by the generated accessors: a getter passes the column value to the To
	/// method that returns the property type. DBNull gives the type's default, and a Guid is
	/// stored as its string.
	/// </summary>
	public static class Cast
	{
		public static string ToString(object value)
		{
			return Unbox<string>(value);
		}

		public static bool ToBoolean(object value)
		{
			return Unbox<bool>(value);
		}

		public static int ToInt32(object value)
		{
			return Unbox<int>(value);
		}

		public static long ToInt64(object value)
		{
			return Unbox<long>(value);
		}

		public static double ToDouble(object value)
		{
			return Unbox<double>(value);
		}

		public static decimal ToDecimal(object value)
		{
			return Unbox<decimal>(value);
		}

		public static DateTime ToDateTime(object value)
		{
			return Unbox<DateTime>(value);
		}

		public static Guid ToGuid(object value)
		{
			if (value is DBNull) { return Guid.Empty; }
			return new Guid((string) value);
		}

		public static string FromGuid(Guid value)
		{
			return value.ToString();
		}

		private static T Unbox<T>(object value)
		{
			if (value is DBNull) { return default(T); }
			return (T) value;
		}
	}
}
