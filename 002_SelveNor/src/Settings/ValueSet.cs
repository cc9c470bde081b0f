/*
 * Pairs a value with whether it was found and where it came from, so a found null is told apart
 * from a missing value. The default instance has HasValue false; only the constructor sets it to
 * true.
 */
namespace SelveNor.Settings
{
	public struct ValueSet<T> : IHasValue, IHasSourceInfo
	{
		public T Value { get; set; }

		public bool HasValue { get; private set; }

		public object SourceInfo { get; private set; }

		public ValueSet(T value, object sourceInfo)
		{
			// A struct constructor must assign the whole instance before it can call the property
			// setters, so it is reset to default first.
			this = default(ValueSet<T>);
			HasValue = true;
			Value = value;
			SourceInfo = sourceInfo;
		}

		public override string ToString()
		{
			if (!HasValue)
			{
				return "(no value)";
			}
			if (Value != null)
			{
				return Value.ToString();
			}
			return "(null)";
		}

		public T GetValueOrDefault(T defaultValue)
		{
			if (!HasValue)
			{
				return defaultValue;
			}
			return Value;
		}

		object IHasValue.Value => Value;
	}
}
