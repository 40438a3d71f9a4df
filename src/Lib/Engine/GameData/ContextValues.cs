namespace Lib.Engine.GameData
{
	// The typed form of Context.TryGetValue that callers write with a type argument (TryGetValue<int>(key, out n)),
	// or with an object to receive the raw value.
	public static class ContextValues
	{
		public static bool TryGetValue<T>(this Context context, string key, out T value)
		{
			object result;
			bool found;
			if (typeof(T) == typeof(float))
			{
				float v;
				found = context.TryGetValue(key, out v);
				result = v;
			}
			else if (typeof(T) == typeof(int))
			{
				int v;
				found = context.TryGetValue(key, out v);
				result = v;
			}
			else if (typeof(T) == typeof(string))
			{
				string v;
				found = context.TryGetValue(key, out v);
				result = v;
			}
			else
			{
				result = context[key];
				found = result is T;
			}
			value = found ? (T)result : default(T);
			return found;
		}
	}
}
