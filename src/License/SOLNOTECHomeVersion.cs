/*
 * Reads the control system's version by sending the version console command and parsing the reply,
 * then caches it for all later callers. Both public methods take one lock and call check, which
 * returns at once when a version is already known.
 */
using System;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
public static class SOLNOTECHomeVersion
{
	static int mMajor = 0;
	static int mMinor = 0;
	static readonly object _Lock = new object();
	static string mVersion = string.Empty;
	static int mAttempt = 0;
	static int mLastAttempt = 0;

	public static Action<string> onConsole = null;
	public static Action<string,Exception> onException = null;

	public static string version()
	{
		onConsole?.Invoke("SOLNOTECHomeVersion.version");
		lock(_Lock)
		{
			check();
			return mVersion;
		}
	}

	public static bool atLeast(int major, int minor, bool unknown = false)
	{
		onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast {major}.{minor}");
		lock(_Lock)
		{
			check();
			if(mVersion == string.Empty)
				return unknown;
			// Major is compared first, then minor. With major 2 and minor 5 known, atLeast(2, 4)
			// and atLeast(1, 9) are true and atLeast(3, 0) is false.
			return mMajor > major
				|| (mMajor == major && mMinor >= minor);
		}
	}

	private static void check()
	{
		if(mVersion != string.Empty)
			return;
		
		// The first three tries happen on consecutive calls. After that, a new try is made at most
		// once per 60000 milliseconds of Environment.TickCount.
		if(mAttempt >= 3
		&& Environment.TickCount - mLastAttempt < 60_000)return;
		++mAttempt;
		mLastAttempt = Environment.TickCount;
		onConsole?.Invoke($"SOLNOTECHomeVersion.version try {mAttempt}");
		try {
			string response = string.Empty;
			var bResult = CrestronConsole.SendControlSystemCommand("version", ref response);
			var match = parse(response);
			onConsole?.Invoke($"SOLNOTECHomeVersion.version {bResult}, {match.Success}");
			if(!match.Success) {
				return;
			}
			mMajor = int.Parse(match.Groups[2].Value);
			mMinor = int.Parse(match.Groups[3].Value);
			// mVersion is set last, so a parse that throws leaves it empty and later calls try
			// again.
			mVersion = match.Groups[1].Value;
		} catch(Exception e) {
			onException?.Invoke("SOLNOTECHomeVersion.version", e);
		}
	}

	private static Match parse(string response)
	{
		onConsole?.Invoke($"SOLNOTECHomeVersion.version");

		Match match = Match.Empty;
		// The OS pattern is tried before the Program pattern. Group 1 holds the full version text,
		// and groups 2 and 3 hold the major and minor numbers.
		foreach (var type in new[] { "OS", "Program" }) {
			match = Regex.Match(
				response??string.Empty,
				Regex.Escape(type) + @" Version:\s*(\S+)\s*-\s*Major:\s*(\d+)\s*Minor:\s*(\d+)"
			);
			if(match.Success) {
				break;
			}
		}
		return match;
	}
	
}
}
