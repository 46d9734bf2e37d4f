/*
 * Wraps a native device library in a remotable object and coordinates a reset across several
 * machines. The native calls are private externs, and each public wrapper swallows any exception
 * it throws. The table size, the data table, the reset flag and the instance count are static, so
 * every proxy in the process shares them. A reset request goes over TCP remoting to the master
 * host, which tells each controller listed in the registry to run its own reset. Each controller
 * runs that reset as a timer-driven sequence.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Net;
using Microsoft.Win32;
using System.Collections;

using System.Timers;

namespace CaldaNix
{
	/// <summary>
	/// Zusammenfassung für EscFuncProxy.
	/// </summary>
	public class EscFuncProxy : MarshalByRefObject, IEscFuncProxy
	{
		/// <summary>
		/// Passed by reference to EscInit by every constructor, so a value the native call writes
		/// back is what later constructors pass in.
		/// </summary>
		private static uint initValue = 0xFFFFFFFF;
		private static uint mTableSize=512;
		/// <summary>
		/// Static, so ResetExecuted reports a completed reset for the whole process, not for one
		/// proxy.
		/// </summary>
		private static bool mResetExecuted=false;
		private static uint[] dataTable = new uint[mTableSize];
		/// <summary>
		/// Live-proxy count, changed with Interlocked so the last finalizer alone calls DeInit.
		/// </summary>
		private static int instances = 0;

		[DllImport("ESCFunc", EntryPoint = "EscInit")]
		private static extern void EscInit(ref uint n);
		[DllImport("ESCFunc", EntryPoint = "EscDeInit")]
		private static extern void EscDeInit();
		[DllImport("ESCFunc", EntryPoint = "EscGetNodes")]
		private static extern void EscGetNodes(ref uint n);
		[DllImport("ESCFunc", EntryPoint = "EscReadEx")]
		private static extern void EscReadEx(uint[] a, ref int n);
		[DllImport("ESCFunc", EntryPoint = "EscVersion")]
		private static extern void EscVersion(ref uint version);
		[DllImport("ESCFunc", EntryPoint = "EscReset")]
		private static extern void EscReset(ref uint data);

		private static string cellMapPath = @"SOFTWARE\LANDALIA Roboter GmbH\CellMap";
		private static string escDiagPath = @"SOFTWARE\LANDALIA Roboter GmbH\EscDiagnosis";

		/// <summary>
		/// Each proxy has its own timer, so a reset sequence belongs to the instance that
		/// EscResetExecute was called on.
		/// </summary>
		private System.Timers.Timer ResetTimer = new System.Timers.Timer();
		private string escMaster = string.Empty;

		/// <summary>
		/// Liefert Wert des Registry-Eintrages (zur ESC-Reset-Kommunikation)
		/// </summary>
		public int EscResetPort {
			get { 
			// Stays 6500 when the key is missing, lacks the value or holds a non-integer, because
			// the failed cast is caught before the assignment.
			int tcpPort	= 6500;

				try
					{
						// ggf. Wert aus Registry überschreibt Voreinstellung
						RegistryKey key = Registry.LocalMachine.OpenSubKey(escDiagPath);
						if (key!=null)
						{ tcpPort = (int)key.GetValue("EscResetPort", tcpPort); key.Close(); }
					}
					catch (Exception)
					{ 
					}
				return (tcpPort);
			}
		}

		/// <summary>
		/// Liefert Namen des Masters im KCP (zur ESC-Reset-Kommunikation)
		/// </summary>
		public string EscResetMaster {
			get { 
			string name		= "localhost";
			string ipString	= "127.0.0.1";

				try
				{
					// Den Namen der KCP-Station zurückholen
					string	kcpHost = string.Empty;

					// KCPHost names a subkey of the cell map, and that subkey holds the master's
					// WinName and WinIP.
					RegistryKey key = Registry.LocalMachine.OpenSubKey(cellMapPath);
					if (key!=null)
					{
						kcpHost = (string)key.GetValue("KCPHost");
						if	(kcpHost != null)
						{
							RegistryKey subkey = key.OpenSubKey(kcpHost);
							if (subkey != null )
							{
								name = (string)subkey.GetValue("WinName","localhost");
								ipString = (string)subkey.GetValue("WinIP","127.0.0.1");
								subkey.Close();
							}
						}
						key.Close();
					}
				} // EOF try
				catch (Exception)
				{ 
				}

				try
				{
					// If the name does not resolve, the WinIP value is returned instead. An
					// unresolvable WinName therefore yields the stored IP string.
					Dns.Resolve(name);
				}
				catch 
				{
					name = ipString;
				}
				return (name);
			}
		}

		/// <summary>
		/// Liefert Liste der Steuerungen im CellMap (zur ESC-Reset-Kommunikation)
		/// </summary>
		public string[] EscControllers {
			get { 
			string[] names = null;
			ArrayList nameList =new ArrayList();

				try
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey(cellMapPath);
					if (key!=null)
					{
						bool moreControllers = true;
						int counter = 1;
						// Reads Controller1, Controller2 and so on until one is missing. If
						// Controller1, Controller2 and Controller4 exist, only the first two are
						// listed.
						while(moreControllers)
						{
							string subKeyString = "Controller" + counter.ToString();
							counter++;
							RegistryKey subkey = key.OpenSubKey(subKeyString);
							if ( subkey != null )
							{
								string name	= (string)subkey.GetValue("WinName","localhost");
								string ipString	= (string)subkey.GetValue("WinIP","127.0.0.1");
								subkey.Close();
								try
								{
									Dns.Resolve(name);
								}
								catch 
								{
									name = ipString;
								}
							
								nameList.Add(name);
							}
							else
							{ moreControllers = false; }

						}
						key.Close();
					}
				} // EOF try
				catch (Exception)
				{ 
				}
				// The result is never empty. With no entries, or an error before the first one,
				// the list is just "localhost".
				if (nameList.Count == 0)
				{ nameList.Add("localhost"); }

				// list pushen in array
				names = new string[nameList.Count];
				int i=0;
				foreach (string name in nameList)
				{ 
					names[i++] = name;
				}
				return (names);
			}
		}

		public bool ResetExecuted {
			get { return mResetExecuted; }
			set { mResetExecuted = value; }
		}

		public EscFuncProxy()
		{
			// Events verfügbar machen
			ResetTimer.Elapsed += new ElapsedEventHandler(ResetTimerRoutine);
			System.Threading.Interlocked.Increment(ref instances);
			Init(ref initValue);
		}

		~EscFuncProxy()
		{
			// Treiber erst freigeben, wenn kein Proxy mehr lebt
			if (System.Threading.Interlocked.Decrement(ref instances) == 0)
			{ DeInit(); }
		}

		public void Init(ref uint n)
		{
			try{ EscInit(ref n); }
			catch (Exception) 
			{ 
			}
		}

		public void DeInit()
		{
			try { EscDeInit(); }
			catch (Exception) 
			{ 
			}
		}

		public void GetNodes(ref uint n)
		{
			try { EscGetNodes(ref n); }
			catch (Exception) 
			{ 				
			}
		}

		public uint TableSize {
			get { return mTableSize; }
			// Allocates a new zeroed shared table, and arrays already handed out keep the old one.
			set { mTableSize=value;
				dataTable = new uint[mTableSize]; }
		}

		public uint[] ReadData(ref int n)
		{
			try {
				// On failure n becomes 0 and the table keeps its earlier contents.
				EscReadEx(dataTable, ref n); }
			catch (Exception) 
			{ 
				n = 0;
			}
			// In-process callers get the shared table itself, so the next read overwrites what
			// they hold.
			return dataTable;
		}

		public void GetVersion(ref uint version)
		{
			try { EscVersion(ref version); }
			catch (Exception) 
			{ 
			}
		}

		private void Reset(ref uint data)
		{
			try
			{ EscReset(ref data); }
			catch (Exception) 
			{ 
			}
		}

		public void EscResetRequest()
		{
			string serverselector = string.Empty;

			try
			{
				// The object URI matches the name that EscRemoting.Open registers as a singleton.
				serverselector = "tcp://" + EscResetMaster + ":" + EscResetPort.ToString() + "/CaldaNix.IEscFuncProxy";
				EscFuncProxy EscFP = (EscFuncProxy)Activator.GetObject(typeof(IEscFuncProxy),serverselector);
				EscFP.EscResetDelegate();
			}
			catch (Exception)
			{
			}
		}

		public void EscResetDelegate()
		{
			// Every controller is tried, because a failure on one is caught and the loop goes on.
			foreach (string machine in EscControllers)
			{
				try
				{
					string serverselector =  "tcp://" + machine + ":" + EscResetPort.ToString() + "/CaldaNix.IEscFuncProxy";
					EscFuncProxy EscFP = (EscFuncProxy)Activator.GetObject(typeof(IEscFuncProxy), serverselector);
					EscFP.EscResetExecute();
				}
				catch(Exception)
				{ }
			}
		}


		public void EscResetExecute()
		{
			// The first tick comes after 100 ms and runs the startReset step.
			ResetTimer.Interval = 100;
			resetMfcState = ResetMfcStateType.startReset;
			ResetTimer.Enabled = true;
		}

		private ResetMfcStateType resetMfcState;
		private enum ResetMfcStateType { ready=0, startReset=1, endReset=2 };

		// Event-Handler für Timer-Ereignisse
		private void ResetTimerRoutine(object sender, System.Timers.ElapsedEventArgs e)
		{
			uint resetData;

			// The sequence writes 1 on the first tick, then writes 0 about 1100 ms later. The
			// second write marks the reset done and stops the timer.
			switch( resetMfcState)
			{

				case ResetMfcStateType.ready:
				ResetTimer.Enabled = false;
				break;

			case ResetMfcStateType.startReset:
				resetData = 1;
				Reset(ref resetData);
				ResetTimer.Interval = 1100;
				resetMfcState = ResetMfcStateType.endReset;
				ResetTimer.Enabled = true;
				break;

			case ResetMfcStateType.endReset:
				resetData = 0;
				Reset(ref resetData);
				resetMfcState = ResetMfcStateType.ready;
				ResetExecuted = true;
				ResetTimer.Enabled = false;
				break;
			}
		}

	}
}
