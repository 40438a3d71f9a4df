// Stand-in for the Kochava SDK's Kochava component: keeps the identity links and events in memory and sends nothing.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Kochava : MonoBehaviour
{
	public string kochavaAppId = string.Empty;
	public bool debugMode;

	private static Dictionary<string, string> mIdentityLinks = new Dictionary<string, string>();
	private static List<Hashtable> mEvents = new List<Hashtable>();

	public static void IdentityLink(string key, string value)
	{
		mIdentityLinks[key] = value;
	}

	public static void FireEvent(Hashtable eventInfo)
	{
		mEvents.Add(eventInfo);
	}
}
