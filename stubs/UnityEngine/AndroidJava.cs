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

		private void Note(string method)
		{
			Debug.Log("Android Java static call " + mClassName + "." + method + " is not available on this device");
		}

		public void CallStatic(string methodName, params object[] args)
		{
			Note(methodName);
		}

		public T CallStatic<T>(string methodName, params object[] args)
		{
			Note(methodName);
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
