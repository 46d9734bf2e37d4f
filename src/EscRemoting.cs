using System;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;

using Microsoft.Win32;


namespace CaldaNix
{
	/// <summary>
	/// Schnittstelle zwischen Client and Server Process
	/// Server-Methoden auskapseln
	/// </summary>
	public interface IEscFuncProxy
	{
		/// <summary>
		/// These members are what remote clients can call through the tcp proxy; EscFuncProxy
		/// implements them.
		/// </summary>
		void Init(ref uint n);
		void DeInit();
		void GetNodes(ref uint n);
        void GetVersion(ref uint version);
        uint[] ReadData(ref int n);
        void EscResetRequest();
        void EscResetDelegate();
        void EscResetExecute();

		string[] EscControllers { get;}
		int EscResetPort { get;}
		string EscResetMaster { get;}

		uint TableSize { set; get;}
		bool ResetExecuted { set; get;}
	}


	/// <summary>
	/// Zusammenfassung für EscRemoting
	/// </summary>
    public class EscRemoting : System.ComponentModel.Component
    {

        private TcpChannel tcpChannel;

		public EscRemoting(System.ComponentModel.IContainer container)
		{
			///
			/// Erforderlich für die Unterstützung des Windows.Forms-Klassenkompositions-Designers
			///
			container.Add(this);
			InitializeComponent();
		}

		public EscRemoting()
		{
			///
			/// Erforderlich für die Unterstützung des Windows.Forms-Klassenkompositions-Designers
			///
			InitializeComponent();
		}

        /// <summary>
        /// Constructing this proxy already calls EscInit and counts as a live instance. It also
        /// supplies the listening port.
        /// </summary>
        EscFuncProxy escFuncProxy = new EscFuncProxy();
        // Define the trace switch with a friendly name and description
        System.Diagnostics.TraceSwitch traceLevel = new System.Diagnostics.TraceSwitch("TraceLevel", "Trace Level for Entire Application");

		// Komponenten-Designervariable
        private System.ComponentModel.Container components = null;

		#region Komponenten-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung. 
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion

        public void Open()
        {
            // The channel is created once and reused if Open is called again before Close.
            if ( tcpChannel == null )
            { tcpChannel = new TcpChannel( escFuncProxy.EscResetPort ); }
            try
            {
                ChannelServices.RegisterChannel( tcpChannel );
            }
            catch (Exception ex)
            {
                // On failure the service type is not registered either, so no remote calls reach
                // this process.
                System.Diagnostics.Trace.WriteLine("Exception @ EscRemoting.Open() : " + ex.ToString(), System.Diagnostics.TraceLevel.Error.ToString());
                return;
            }

            // Every remote caller shares one EscFuncProxy instance, and with it one reset state
            // machine and timer.
            RemotingConfiguration.RegisterWellKnownServiceType ( 
					typeof( EscFuncProxy ),  "CaldaNix.IEscFuncProxy",
						WellKnownObjectMode.Singleton );
        }

        public virtual void Close()
        {
            if ( tcpChannel != null )
            {
                ChannelServices.UnregisterChannel( tcpChannel );
                // Cleared so a later Open creates a fresh channel on the current port.
                tcpChannel = null;
            }
        }


	} // EOF class EscRemoting
} // Ende Namespace CaldaNix
