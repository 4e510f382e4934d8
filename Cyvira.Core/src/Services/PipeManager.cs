/*
 * When constructed, starts a thread that creates a named pipe server and blocks until a client
 * connects. Shutdown closes that pipe.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace Cyvira.Core.Services
{
	public class PipeManager
	{
		public PipeManager()
		{
			System.Threading.Thread listenerThread = new System.Threading.Thread(new ThreadStart(ListenerThread));
			listenerThread.Start();
		}
		
		private NamedPipeServerStream pipeServer;
		
		/// <summary>
		/// Created lazily on the listener thread rather than in the constructor.
		/// </summary>
		private Dictionary<Guid, CancellationTokenSource>? RunningScriptTokens;
		
		
		private void ListenerThread()
		{
			if(RunningScriptTokens == null)
			{
				RunningScriptTokens = new Dictionary<Guid, CancellationTokenSource>();
			}

			PipeSecurity pipeSecurity = new PipeSecurity();

			var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			pipeSecurity.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
			// The 1 limits the pipe to a single server instance, so only one client can connect at
			// a time.
			pipeServer = new NamedPipeServerStream("Cyvira.Pipes.Scripts", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

			Console.WriteLine("Script pipe server started, waiting for client");
			// Blocks the listener thread until a client connects.
			pipeServer.WaitForConnection();
		}

		public void Shutdown()
		{
			// The null check covers a call made before the listener thread has created the pipe.
			pipeServer?.Close();
		}
		
	}
}
