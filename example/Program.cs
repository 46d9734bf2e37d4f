/*
 * Runs a console host that opens the remoting service and prints version, node count, the data
 * table and the cell layout read through a proxy. It then requests a reset and waits for it before
 * serving until Enter closes the service.
 */
using System;
using System.Threading;

namespace CaldaNix
{
	/// <summary>
	/// Beispiel: übernimmt den Teil eines Host-Programms
	/// </summary>
	class Program
	{
		static void Main()
		{
			EscRemoting remoting = new EscRemoting();
			remoting.Open();

			EscFuncProxy proxy = new EscFuncProxy();
			uint version = 0, nodes = 0;
			proxy.GetVersion(ref version);
			proxy.GetNodes(ref nodes);
			// ReadData takes n as the table length and sets it to the number of words actually
			// read, so the loop prints only those.
			int n = (int)proxy.TableSize;
			uint[] words = proxy.ReadData(ref n);
			Console.WriteLine("GetVersion: " + version);
			Console.WriteLine("GetNodes: " + nodes);
			Console.Write("ReadData (" + n + "):");
			for (int i = 0; i < n; i++)
			{ Console.Write(" " + words[i]); }
			Console.WriteLine();
			Console.WriteLine("EscResetPort: " + proxy.EscResetPort);
			Console.WriteLine("EscResetMaster: " + proxy.EscResetMaster);
			Console.WriteLine("EscControllers: " + string.Join(", ", proxy.EscControllers));

			proxy.EscResetRequest();
			// Polls 50 times at 100 ms, giving up after about five seconds.
			for (int t = 0; t < 50 && !proxy.ResetExecuted; t++)
			{ Thread.Sleep(100); }
			Console.WriteLine("ResetExecuted: " + proxy.ResetExecuted);

			Console.WriteLine("Serving; Enter ends.");
			Console.ReadLine();
			remoting.Close();
		}
	}
}
