using System;

namespace Lib.Engine.Analytics
{
	/// <summary>Sends analytics events; tells when sending becomes possible.</summary>
	public interface ILogGenericEventComms
	{
		event Action OnEnableGenericEventLog;

		bool CanLogGenericEvent { get; }

		void LogGenericEvent(string tag, string jsonBlob);
	}
}
