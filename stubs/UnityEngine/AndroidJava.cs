// Stand-in for Unity's AndroidJavaClass/AndroidJavaObject (UnityEngine): answers as a device without the Java class: calls do nothing and return default values.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		private string mClassName;

		public AndroidJavaObject(string className, params object[] args)
		{
			mClassName = className;
		}

		private void Note(string what, string method)
		{
			Debug.Log("Android Java " + what + " " + mClassName + "." + method + " is not available on this device");
		}

		public void Call(string methodName, params object[] args)
		{
			Note("call", methodName);
		}

		public T Call<T>(string methodName, params object[] args)
		{
			Note("call", methodName);
			return default(T);
		}

		public void CallStatic(string methodName, params object[] args)
		{
			Note("static call", methodName);
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			Note("static call", methodName);
			return default(T);
		}

		public T GetStatic<T>(string fieldName)
		{
			return default(T);
		}

		public void Dispose()
		{
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className)
		{
		}
	}
}
