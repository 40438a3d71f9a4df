using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core;
using Game.Data;
using Lib.Core.Utils;

/// <summary>
/// The purpose of this class is to determine if an internet connection is available, and to allow you to be aware when the connection is lost.
/// 
/// We use PING because we want to make sure we can communicate with selected IPs specifically servers we will need to connect to such as "Talk" or Gateway.
/// 
/// </summary>

public class InternetConnectionTest : Lib.Core.TaldevexObject
{
	static Logger log = Log.GetLoggerForClass (typeof(InternetConnectionTest));
	
	private const int NUM_SERVERS_TO_PING_TEST = 3;
	
	/// <summary>
	/// Following is a list of random IPs used as a selection for random IPs to PING and determine if the device has internet access. 
	/// This is intentionally set to a list that contains more objects than the NUM_SERVERS_TO_PING_TEST in order to ensure that some
	/// of the IPs may fail, but will should find another in our list of IPs to TEST.
	/// </summary>
	private List<UnityEngine.Ping> mInternetTest = new List<UnityEngine.Ping>();
	private List<string> mInternetPingTests = new List<string>() {"8.8.8.8", "4.2.2.1", "4.2.2.2", "198.41.0.4", "192.228.79.201", "192.33.4.12", "199.7.91.13", "192.203.230.10", "192.5.5.241", 
																	"128.63.2.53", "192.36.148.17", "192.58.128.30", "193.0.14.129", "199.7.83.42", "202.12.27.33"};
	public void Init ()
	{
		log.Info ("InternetCheck Setup Started");
		// A non-empty host list from config replaces the built-in list entirely. A null or empty
		// one keeps the built-in list.
		if (Game.Config.Inst.INTERNET_CHECK_HOSTS != null && Game.Config.Inst.INTERNET_CHECK_HOSTS.Length > 0) mInternetPingTests = new List<string>(Game.Config.Inst.INTERNET_CHECK_HOSTS);

		if( NUM_SERVERS_TO_PING_TEST > mInternetPingTests.Count ) log.Info ("NUM_SERVERS_TO_PING_TEST is greater than the number of IPs to PING");
		// The seed varies with the wall clock, e.g. minute 7 and second 30 give 210. This reseeds
		// the shared UnityEngine.Random state.
		int seed = System.DateTime.UtcNow.Minute * System.DateTime.UtcNow.Second;
		UnityEngine.Random.seed = seed;
		// Hosts are drawn at random without replacement. A host whose Ping constructor throws is
		// dropped and another is drawn, so at most NUM_SERVERS_TO_PING_TEST pings start, or fewer
		// when the list runs out.
		while ( mInternetPingTests.Count > 0 )
		{
			int listSeed = UnityEngine.Random.Range(0, mInternetPingTests.Count);
			string ip = mInternetPingTests[listSeed];
			log.Info ("Internet Test. Ping: ", ip);
			mInternetPingTests.RemoveAt(listSeed);
			try
			{
				UnityEngine.Ping p = new UnityEngine.Ping (ip);
				mInternetTest.Add(p);
				
				if ( NUM_SERVERS_TO_PING_TEST == mInternetTest.Count ) break;
			}
			catch (System.Exception e)
			{
				log.Remote("PING FAILED", "Caught exception on Ping(ip) - ", e);
			}
		}
		log.Info ("InternetCheck Setup Finished");


	}

	/// <summary>
	/// False covers both still-pending pings and finished ones that failed, so a single false does
	/// not mean offline.
	/// </summary>
	public bool Update()
	{
		foreach ( UnityEngine.Ping p in mInternetTest )
		{
			if ( p.isDone )
			{
				log.Info ("Internet Test. Ping Response: ", p.ip, " with Time: ", p.time);
				// A finished ping with a non-positive time is treated as no reply.
				if (p.time > 0)
				{
					log.Info ("Ping is valid time");
					return true;
				}
				
				log.Warn ("Ping is NOT valid");
			}
		}
		return false;
	}

	public void Dispose ()
	{
		foreach (UnityEngine.Ping p in mInternetTest) 
		{
			p.DestroyPing();
		}
		// After Dispose the list is null, so Update and Dispose must not be called again.
		mInternetTest = null;
	}

}
