using System;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using UnityEngine;


namespace Lib.Engine.Graphics
{
	public class FrameAnimator : TaldevexObject
	{
		public float TimeAccum = 0;
		public int Loops;
		public float FrameSpeed;
		public bool OverrideFPS;
		public int NumFrames;
		public int CurrentFrame = 0;
		public bool Finished = false;

		/// <summary>
		/// constructor
		/// </summary>
		public FrameAnimator()
		{
			TimeAccum = 0;
			CurrentFrame = 0;
		}

		/// <summary>
		/// initialize animator (just copies all the pertinent info from the bitmap descr
		/// </summary>
		public void Init(FrameBitmapDescr descr, int numFrames)
		{
			Loops = descr.Loops;
			FrameSpeed = descr.FrameSpeed;
			OverrideFPS = descr.FrameRateOverride;
			NumFrames = numFrames;
		}

		/// <summary>
		/// updates animator, returns true when animator reached new frame
		/// </summary>
		public bool Update(float dt)
		{
			bool result = false;

			// add to time accumulated
			TimeAccum += dt;

			// did the frame get updated
			if (TimeAccum >= FrameSpeed)
			{
				// One call can advance several frames: with FrameSpeed 0.1 and TimeAccum 0.35,
				// three frames advance and 0.05 carries over.
				float orig = TimeAccum;
				// determine how many frames to advance
				int framesCount = (int)(TimeAccum / FrameSpeed);

				// get whats left over
				TimeAccum -= framesCount * FrameSpeed;

				
				// if we actually advanced
				if (framesCount > 0)
				{
					int origF = CurrentFrame;
					// advance animator
					CurrentFrame += framesCount;

					// have we looped
					if (CurrentFrame >= NumFrames)
					{
						// special for infinite loop
						if (Loops == -1)
						{
							// Loops of -1 wraps forever and never sets Finished.
							CurrentFrame = CurrentFrame % NumFrames;
						}
						else if (Loops > 1)
						{
							// Each wrap spends one loop, so once Loops is 1 the next wrap ends the
							// animation.
							Loops -= 1;
							CurrentFrame = CurrentFrame % NumFrames;
						}
						else
						{
							// Later calls keep returning true as time passes but stay on this last
							// frame.
							CurrentFrame = NumFrames - 1; // end it
							Finished = true;
						}
					}

					// we have a new frame to display
					result = true;
					DebugUtils.Assert(CurrentFrame >= 0 && CurrentFrame < NumFrames, "Index invalid inside animator: ", CurrentFrame, "   count: ", NumFrames, "  frames elapsed: ", framesCount, "   loops: ", Loops, "   origCurF: ", origF, "   origTimeAccum: ", orig, "       dt: ", dt);
				}
			}

			return result;
		}
	}
}
