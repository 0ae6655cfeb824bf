using System;
using System.Net;

namespace TorteBex.SocketServer
{
	/// <summary>
	/// The class of commands objects that are communicated between 
	/// the client <see cref="SocketClient.EventDrivenClient"/> and the 
	/// server <see cref="SocketServer.EventDrivenServer"/>.
	/// 
	/// It contains all of the information needed by both client and the 
	/// server to make sense of a message sent between them.
	/// </summary>
	public class Command
	{
		
		/// <summary>
		/// IP address of the machine from which this command was sent.
		///
		/// For the server, this will essentially never be set in a Command created
		/// within the code for the server itself, however if one is received from
		/// a client, this will be filled with the address of whoever sent the command.
		/// 
		/// For a client, this will be nice for logging purposes, and possibly determining
		/// if commands are being respected by the server.
		/// </summary>
		private IPAddress senderIP;
		
		/// <summary>
		/// Name of the machine from which this command was sent.  Essentially the same
		/// as <see cref="senderIP"/>.
		/// </summary>
		private string senderName;
		
		/// <summary>
		/// The IP of the machine to be targeted by this command.
		/// </summary>
		private IPAddress target;
		
		/// <summary>
		/// The message which is being conveyed by the command.
		/// </summary>
		private string commandBody;
		
		/// <summary>
		/// IP address of the machine from which this command was sent.
		/// 
		/// For the server, this will essentially never be set in a Command created
		/// within the code for the server itself, however if one is received from
		/// a client, this will be filled with the address of whoever sent the command.
		/// 
		/// For a client, this will be nice for logging purposes, and possibly determining
		/// if commands are being respected by the server.
		/// </summary>
		public IPAddress SenderIP
		{
			// Plain pass-through with no validation; a null address is accepted and returned as
			// is.
			get
			{
				return senderIP;
			}
			set
			{
				senderIP = value;
			}
		}
		
		/// <summary>
		/// Name of the machine from which this command was sent.  Essentially the same
		/// as <see cref="SenderIP"/>.
		/// </summary>
		public string SenderName
		{
			get
			{
				return senderName;
			}
			set
			{
				senderName = value;
			}
		}
		
		
		/// <summary>
		/// The IP of the machine to be targeted by this command.
		/// </summary>
		public IPAddress Target
		{
			get
			{
				return target;
			}
			set
			{
				target = value;
			}
		}
		
		/// <summary>
		/// The message which is being conveyed by the command.
		/// </summary>
		public string MetaData
		{
			// MetaData reads and writes the commandBody field, so the property name differs from
			// the field it wraps.
			get
			{
				return commandBody;
			}
			set
			{
				commandBody = value;
			}
		}
		
		/// <summary>
		/// Main constructor for a command object, does all the setup.
		/// </summary>
		/// <param name="targetMachine">
		/// IP of the target machine.
		/// </param>
		/// <param name="metaData">
		/// The entire message of the command as a <see cref="String"/>.
		/// </param>
		public Command(IPAddress targetMachine, string metaData)
		{
			// SenderIP and SenderName are not set here and stay null until filled in after
			// construction, as for a command received from a client.
			target = targetMachine;
			// Stored as given; a null metaData stays null, unlike the one-argument constructor
			// which always leaves an empty body.
			commandBody = metaData;
		}
		
		/// <summary>
		/// Alternate constructor; use Command(IPAddress, string) instead!
		/// </summary>
		/// <param name="targetMachine">
		/// IP of the target machine.
		/// </param>
		public Command(IPAddress targetMachine)
		{
			target = targetMachine;
			// Empty rather than null, so code reading MetaData from a command built without a body
			// gets a usable string and needs no null check.
			commandBody = "";
		}
	}
}
