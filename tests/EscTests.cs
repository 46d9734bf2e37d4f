/*
 * Tests the proxy and the remoting service against a private registry and a simulated ring file.
 * The static constructor selects both through environment variables before any registry access.
 * Each test starts from a deleted company key and a cleared reset flag, then builds a cell plan
 * with Cell and Station. The reset tests open the service with Serve and poll through
 * RequestReset. The port is picked once per run and written to the registry, so proxy and service
 * agree on it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CaldaNix
{
	/// <summary>
	/// Tests der Jobs mit eigener Registry (MONO_REGISTRY_PATH) und eigener Ring-Datei (ESCFUNC_SIM).
	/// Alle in einer Klasse, damit xunit sie nicht parallel ausführt.
	/// </summary>
	public class EscTests : IDisposable
	{
		private static readonly string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esc-tests");
		/// <summary>
		/// Written as EscResetPort by Cell; Close_FreesPortAndStopsServing binds it again to check
		/// that it was released.
		/// </summary>
		private static readonly int port = FreePort();
		private EscRemoting remoting;

		static EscTests()
		{
			// vor dem ersten Registry-Zugriff des Prozesses
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
			Environment.SetEnvironmentVariable("ESCFUNC_SIM", Path.Combine(dir, "ring.sim"));
			Directory.CreateDirectory(dir);
			// The tests expect version 258, three nodes and the data words 5, 6, 7 from this
			// content.
			File.WriteAllText(Path.Combine(dir, "ring.sim"), "258 5 6 7\n");
		}

		public EscTests()
		{
			// Passing false avoids an exception when the key is already gone, so an untouched test
			// sees an empty CellMap and the defaults.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\LANDALIA Roboter GmbH", false);
			// Clears the flag through a throwaway proxy, so RequestReset cannot succeed on a reset
			// from an earlier test.
			new EscFuncProxy().ResetExecuted = false;
			// Finalizer alter Proxies (auch des eben erzeugten) rufen zuletzt DeInit: vor dem Test abarbeiten
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public void Dispose()
		{
			if (remoting != null)
			{ remoting.Close(); }
		}

		private static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is read back before the listener
			// stops.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int free = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return free;
		}

		private static RegistryKey CellMap()
		{
			return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDALIA Roboter GmbH\CellMap");
		}

		private static void Station(string subKey, string winName, string winIp)
		{
			RegistryKey key = CellMap().CreateSubKey(subKey);
			key.SetValue("WinName", winName);
			key.SetValue("WinIP", winIp);
		}

		// Zellplan: Port, KCP-Host und Steuerungen als Paare (WinName, WinIP)
		private static void Cell(string kcpName, string kcpIp, params string[] controllers)
		{
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LANDALIA Roboter GmbH\EscDiagnosis").SetValue("EscResetPort", port);
			// KCPHost names the CellMap subkey that holds the master station.
			CellMap().SetValue("KCPHost", "Kcp");
			Station("Kcp", kcpName, kcpIp);
			// Arguments come in name/IP pairs numbered from 1: four strings give Controller1 and
			// Controller2.
			for (int i = 0; i < controllers.Length; i += 2)
			{ Station("Controller" + (i / 2 + 1), controllers[i], controllers[i + 1]); }
		}

		private void Serve()
		{
			// Assigned before Open, so Dispose closes it even when Open throws.
			remoting = new EscRemoting();
			try
			{ remoting.Open(); }
			catch (RemotingException)
			{
				// Mono: der Dienst bleibt je Prozess registriert, ein zweites Open() meldet das erst nach dem Kanal
			}
		}

		private static bool RequestReset()
		{
			EscFuncProxy proxy = new EscFuncProxy();
			proxy.EscResetRequest();
			for (int t = 0; t < 50 && !proxy.ResetExecuted; t++)
			{ Thread.Sleep(100); }
			// Stays false when no reset was reported within about five seconds.
			return proxy.ResetExecuted;
		}

		[Fact]
		public void DriverInfo_ReportsVersionAndNodesUntilDeInit()
		{
			EscFuncProxy proxy = new EscFuncProxy();
			uint version = 0, nodes = 0;
			proxy.GetVersion(ref version);
			proxy.GetNodes(ref nodes);
			Assert.Equal(258u, version);
			Assert.Equal(3u, nodes);

			// ein weiterer Proxy wird eingesammelt: der Treiber bleibt für diesen initialisiert
			new Action(() => new EscFuncProxy())();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			proxy.GetNodes(ref nodes);
			Assert.Equal(3u, nodes);

			proxy.DeInit();
			// After DeInit the node count reads 0.
			proxy.GetNodes(ref nodes);
			Assert.Equal(0u, nodes);
		}

		[Fact]
		public void ReadData_FillsNewTableAndCountsWords()
		{
			EscFuncProxy proxy = new EscFuncProxy();
			proxy.TableSize = 4;
			int n = 4;
			// The ring holds three words, so the fourth slot stays 0 and n drops from 4 to 3.
			Assert.Equal(new uint[] { 5, 6, 7, 0 }, proxy.ReadData(ref n));
			Assert.Equal(3, n);
		}

		[Fact]
		public void CellLayout_ComesFromRegistry()
		{
			Cell("localhost", "kcp.invalid", "localhost", "c1.invalid", "127.0.0.1", "c2.invalid");
			// After the gap at Controller3, this station is expected not to appear in
			// EscControllers.
			Station("Controller4", "localhost", "c4.invalid");
			EscFuncProxy proxy = new EscFuncProxy();
			Assert.Equal(port, proxy.EscResetPort);
			Assert.Equal("localhost", proxy.EscResetMaster);
			Assert.Equal(new[] { "localhost", "127.0.0.1" }, proxy.EscControllers);
		}

		[Fact]
		public void CellLayout_UnresolvedWinNameFallsBackToWinIP()
		{
			// The .invalid names cannot resolve, so the expected hosts are the WinIP values.
			Cell("kcp.invalid", "127.0.0.1", "c1.invalid", "127.0.0.1");
			EscFuncProxy proxy = new EscFuncProxy();
			Assert.Equal("127.0.0.1", proxy.EscResetMaster);
			Assert.Equal(new[] { "127.0.0.1" }, proxy.EscControllers);
		}

		[Fact]
		public void CellLayout_EmptyCellMapGivesDefaults()
		{
			EscFuncProxy proxy = new EscFuncProxy();
			// With no CellMap, the port is 6500 and both master and controller are localhost.
			Assert.Equal(6500, proxy.EscResetPort);
			Assert.Equal("localhost", proxy.EscResetMaster);
			Assert.Equal(new[] { "localhost" }, proxy.EscControllers);
		}

		[Fact]
		public void ResetRequest_ResetsControllersThroughMaster()
		{
			Cell("localhost", "kcp.invalid", "localhost", "c1.invalid");
			Serve();
			Assert.True(RequestReset());
		}

		[Fact]
		public void ResetRequest_SkipsUnreachableController()
		{
			// The first controller cannot be reached by name or IP; the reset is still expected to
			// succeed through the second.
			Cell("localhost", "kcp.invalid", "c1.invalid", "c1.invalid", "localhost", "c2.invalid");
			Serve();
			Assert.True(RequestReset());
		}

		[Fact]
		public void Close_FreesPortAndStopsServing()
		{
			Cell("localhost", "kcp.invalid", "localhost", "c1.invalid");
			Serve();
			remoting.Close();
			TcpListener listener = new TcpListener(IPAddress.Any, port);
			// Start would throw if Close had left the port bound.
			listener.Start();
			listener.Stop();
			// Nothing serves any more, so no reset is reported.
			Assert.False(RequestReset());
			// die Anfrage meldet selbst einen Client-Kanal "tcp" an, der ein späteres Open() blockierte
			ChannelServices.UnregisterChannel(ChannelServices.GetChannel("tcp"));
		}
	}
}
