/*
 * BeginSample ignores its name and returns one shared ProfileInst whose Dispose does nothing, so
 * sample scopes allocate nothing.
 */
using Lib.Core;
using System;

public static class ProfilerHelper {
	private static ProfileInst sInst = new ProfileInst();

	public static ProfileInst BeginSample(string name) {
		return sInst;
	} // BeginSample

	public class ProfileInst : TaldevexObject, IDisposable {
		internal ProfileInst() {
		} // Constructor

		public void Dispose() {
		} // Dispose
	} // class ProfileInst
} // class ProfilerHelper
