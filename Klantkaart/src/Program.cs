/*
 * Runs one tray copy: "/Commit" only launches the proxy program; the first copy shows the tray
 * form; a later copy signals the running one over a named pipe and exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Diagnostics;

namespace Klantkaart
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if(args.Length > 0)
			{
				foreach(string str in args)
				{
					if(str == "/Commit")
					{
						try{
							// The proxy is started by a relative name, so the working directory
							// must be the program folder.
							Directory.SetCurrentDirectory(Application.StartupPath);
							Process.Start("KlantkaartProxy.exe");
						} catch(Exception e)
						{
							MessageBox.Show(e.Message);
						}
						return 0;
					}
				}
			}
			bool createdNew = true;
			using (Mutex mutex = new Mutex(true, "Klantkaart software", out createdNew)) {
				// Later copies get createdNew false while this copy holds the named mutex.
				if (createdNew)
				{
					Application.EnableVisualStyles();
	    			Application.SetCompatibleTextRenderingDefault(false);
	    			Application.Run(new frmSystemTray());
				}
				else
				{
					// Actieve instantie via de pipe een melding laten tonen
					NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "Klantkaart_Pipe",
					                                                             PipeDirection.InOut, PipeOptions.None,
					                                                             TokenImpersonationLevel.Impersonation);
					// Connect waits for the running copy's pipe server; connecting alone makes it
					// show its balloon.
					pipeClient.Connect();
					System.Threading.Thread.Sleep(100);
					pipeClient.Close();
				}
			}
			return 0;
		}

	}
}
