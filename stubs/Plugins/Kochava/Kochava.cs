// Stand-in for the Kochava SDK's Kochava component: sends nothing, as no attribution service is reachable from this machine.
using System.Collections;
using UnityEngine;

public class Kochava : MonoBehaviour
{
	public string kochavaAppId = string.Empty;
	public bool debugMode;

	public static void IdentityLink(string key, string value)
	{
		// No attribution service is reachable from here: the link goes nowhere.
	}

	public static void FireEvent(Hashtable eventInfo)
	{
		// No attribution service is reachable from here: the event goes nowhere.
	}
}
