/*
 * Decides whether a driver's debug output is on by combining a fixed start setting, two file flags
 * and an optional alsoOn callback polled on a timer. Construct it, set alsoOn and the callbacks,
 * then call Start. Every flag change or flip of alsoOn leads to one re-evaluation under a lock,
 * which prints the new state, starts the logger on a switch to on and reports through onChanged.
 * Dispose stops the flags, the poller and the logger.
 */
using System;
using System.Reflection;

using Crestron.SimplSharp;


namespace SOLNOTEC.License
{
using SOLNOTEC.Support;
public class SOLNOTECDebugSwitch:IDisposable
{
	private bool mIsOn = false;
	public bool isOn => mIsOn;
	public Action<bool> onChanged = null;
	public Action<string, Exception> onException = null;
	public Action<string> onConsole = null;

	public Func<bool> alsoOn = null;
	private SOLNOTECLogger mLogger = new SOLNOTECLogger();
	public SOLNOTECLogger Logger => mLogger;

	private string mDriverVersion = "n/a";
	Assembly _assembly;
	string _module;
	bool _atStart;
	SOLNOTECFileFlag _aDebugFileFlag;
	SOLNOTECFileFlag _aDebugVerboseFileFlag;
	SOLNOTECPolling _pollAlsoOn = null;

	bool _bAlsoOn;

	bool _bDispose;
	object _instanceLock = new object();

	public string driverVersion => mDriverVersion;

	/// <summary>
	/// With atStart true the switch is on from construction and the logger starts at once, without
	/// an onChanged call. It also stays on, because atStart is part of every later evaluation.
	/// </summary>
	public SOLNOTECDebugSwitch(
		Assembly assembly,
		string module,
		bool atStart)
	{
		_assembly = assembly;
		_module = module;
		_atStart = atStart;
		mIsOn = atStart;
		if(isOn)StartTraces();
	}

	public void Dispose()
	{
		onConsole?.Invoke($"EDebugSwitch.Dispose");
		_bDispose = true;
		_pollAlsoOn?.Dispose();
		_aDebugFileFlag?.Dispose();
		_aDebugVerboseFileFlag?.Dispose();
		Logger?.Stop();
	}

	public void Start()
	{
		string appName = _assembly.GetName().Name;
		mDriverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);
		if(driverVersion == string.Empty)mDriverVersion = "n/a";
		onConsole?.Invoke($"EDebugSwitch assembly {appName}");
		if(_atStart)
                  {
			CrestronConsole.PrintLine($"{_module} {driverVersion} Driver Debug");
                  }
		// Both flags take the same first argument, one keyed by the assembly name and one by a
		// fixed name; either one being set turns debug on.
		_aDebugFileFlag = new SOLNOTECFileFlag(
			"html",
			appName);
		_aDebugVerboseFileFlag = new SOLNOTECFileFlag(
			"html",
			"debugon");
		var debugFileFlags = new[]{ _aDebugFileFlag, _aDebugVerboseFileFlag };
		foreach(var aFileFlag in debugFileFlags)
		{
			aFileFlag.onException = SOLNOTECException;
			aFileFlag.onChanged = SOLNOTECFileFlagChanged;
			aFileFlag.Start();
		}

		// alsoOn must be assigned before Start: if it is null here, no poller is created and a
		// later assignment is never polled.
		if(alsoOn == null)
			return;
		_pollAlsoOn = new SOLNOTECPolling();
		_pollAlsoOn.lowPriority = false;
		_pollAlsoOn.onException = PollException;
		_pollAlsoOn.onTimedout = PollCheck;
		_pollAlsoOn.Start(30);
		// Runs once right away so the callback's current value counts without waiting for the
		// first timeout.
		PollCheck();
	}

	void PollCheck()
	{
		if(_bDispose)return;
		bool bAlsoOn = false;
		try
		{
			// A throwing alsoOn is reported and treated as false, which can turn debug off if it
			// was on only through the callback.
			bAlsoOn = alsoOn?.Invoke() ?? false;
		}
		catch(Exception e)
		{
			onException?.Invoke("PollCheck.alsoOn",e);
		}
		if(bAlsoOn == _bAlsoOn)
			return;
		_bAlsoOn = bAlsoOn;
		SOLNOTECFileFlagChanged();
	}

	public void Log(string message)
	{
		Logger.Log(message);
	}

	void SOLNOTECFileFlagChanged()
	{
		onConsole?.Invoke("SOLNOTECFileFlagChanged");
		if(_bDispose)return;
		bool on = false;
		lock(_instanceLock)
		{
			on =
				_atStart
				|| _aDebugFileFlag?.isSet == true 
				|| _aDebugVerboseFileFlag?.isSet == true 
				|| _bAlsoOn;
			// Returning inside the lock when nothing changed means onChanged fires only on real
			// transitions.
			if(on == mIsOn)return;
			CrestronConsole.PrintLine($"{_module} {driverVersion} Driver Debug {(on ? "On" : "Off")}");
			// Safest to set mIsOn after the  debug line above has printed
			mIsOn = on;
			if(on)StartTraces();
		}
		onChanged?.Invoke(on);
	}

	void StartTraces()
	{
		Logger.Start();
		// A displayMessage handler already set by the caller is kept; otherwise messages go to the
		// console prefixed with the module name.
		if(Logger.displayMessage == null)
			Logger.displayMessage = PrintMessage;
	}

	void SOLNOTECException(string e, Exception ex)
	{
		onException?.Invoke(e, ex);
	}

	void SOLNOTECFileFlagChanged(bool b)
	{
		SOLNOTECFileFlagChanged();
	}

	void PollException(string e, Exception ex)
	{
		onException?.Invoke(e, ex);
	}

	void PrintMessage(string message)
	{
		CrestronConsole.PrintLine($"{_module} {message}");
	}
}
}
