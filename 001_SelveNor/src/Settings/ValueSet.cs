/*
 * Pairs a value with a found flag and its source. default(ValueSet) has HasValue false, telling a
 * missing setting apart from one present with a null value.
 */
namespace SelveNor.Settings {
	public struct ValueSet<T> : IHasValue, IHasSourceInfo {
		public T Value { get; set; }
		public bool HasValue { get; private set; }
		public object SourceInfo { get; private set; }
		
		public ValueSet(T value, object sourceInfo) : this() {
			HasValue = true;
			Value = value;
			SourceInfo = sourceInfo;
		}
		
		public override string ToString() {
			if (!HasValue) {
				return "(no value)";
			}
			if (Value != null) {
				return Value.ToString();
			}
			return "(null)";
		}
		
		public T GetValueOrDefault(T defaultValue) {
			if (!HasValue) {
				return defaultValue;
			}
			return Value;
		}
		
		object IHasValue.Value {
			get {
				return Value;
			}
		}
	}
}
