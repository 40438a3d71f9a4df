/*
 * Holds the state of one resource load: its URL, the WWW doing it, callbacks waiting on the
 * result, its priority and its remaining retries.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Core.Data
{
	public class URLRequest
	{
		public string url;
		public WWW www;
		public ResourceType resourceType;
		public string[] urlPathTokens;
		public bool isHttpRequest = false;
		public bool isManifest;
		public uint crc;
		public List<Call<object>> pendingOnLoads = new List<Call<object>>();
		public int priority = 0;
		public int numErrorRetryRemaining = 3;
	}
}
