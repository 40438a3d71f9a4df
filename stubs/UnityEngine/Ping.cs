// Stand-in for Unity's Ping (UnityEngine): an ICMP echo sent with .NET's Ping on a background task.
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class Ping
	{
		private const int kTimeoutMs = 4000;
		private volatile bool mDone;
		private volatile int mTime = -1;

		public Ping(string address)
		{
			ip = address;
			if (!WWW.IsLoopback(address))
			{
				// Only this machine may be reached: a remote host never answers.
				mDone = true;
				return;
			}
			Task.Run(delegate
			{
				try
				{
					using (System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping())
					{
						System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
						PingReply reply = p.Send(address, kTimeoutMs);
						if (reply.Status == IPStatus.Success)
						{
							// The reply's own figure is rounded down to whole milliseconds (0 on loopback); a round
							// trip that was made took time, so the measured time is rounded up.
							mTime = (int)System.Math.Ceiling(clock.Elapsed.TotalMilliseconds);
						}
					}
				}
				catch (PingException)
				{
					mTime = -1;
				}
				catch (System.Exception)
				{
					mTime = -1;
				}
				mDone = true;
			});
		}

		public string ip { get; private set; }

		public bool isDone
		{
			get { return mDone; }
		}

		// Round trip in milliseconds, or -1 while running or when the host did not answer.
		public int time
		{
			get { return mDone ? mTime : -1; }
		}

		public void DestroyPing()
		{
			// The request ends by itself after the timeout; nothing to release.
		}
	}
}
