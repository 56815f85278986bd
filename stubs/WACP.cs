// Stand-in for the WACP library's protocol part: the stack, the connected device as the program
// sees it and the message classes. The device's own answers come from USBTransport.
using System.Collections.Generic;
using System.Threading;

namespace WelchAllyn.IO.WACP
{
	/// <summary>
	/// the genus of a message class
	/// </summary>
	public enum ClassGenus
	{
		ParameterREQUEST,
		ParameterRESPONSE,
		ControlCOMMAND,
		IntervalREPORT
	}

	/// <summary>
	/// a message class: genus and species, equal by value
	/// </summary>
	public class WACPClassId
	{
		public WACPClassId(ClassGenus genus, int species)
		{
			Genus = genus;
			Species = species;
		}

		public ClassGenus Genus { get; }

		public int Species { get; }

		public override bool Equals(object obj)
		{
			WACPClassId other = obj as WACPClassId;
			return other != null && other.Genus == Genus && other.Species == Species;
		}

		public override int GetHashCode()
		{
			return (int)Genus * 65536 + Species;
		}

		public override string ToString()
		{
			return Genus + "." + Species;
		}
	}

	/// <summary>
	/// the object a message carries
	/// </summary>
	public class DMOIB
	{
	}

	/// <summary>
	/// a message object of a known object class
	/// </summary>
	public class MOIB : DMOIB
	{
		public MOIB(int objectClassId)
		{
			ObjectClassId = objectClassId;
		}

		public int ObjectClassId { get; }
	}

	/// <summary>
	/// the stack: opens its transports and raises Connected for each device
	/// </summary>
	public class WACPStack
	{
		private readonly List<USBTransport> transports = new List<USBTransport>();

		public event ConnectEvent Connected;

		public void AddTransport(USBTransport transport)
		{
			Device device = new Device(transport);
			transports.Add(transport);
			// on a thread of its own: the handler waits in Request for the receive thread
			Thread t = new Thread(() =>
			{
				ConnectEvent e = Connected;
				if (e != null)
					e(device);
			});
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			foreach (USBTransport t in transports)
				t.Close();
		}
	}

	/// <summary>
	/// a connected device
	/// </summary>
	public class Device : IMedicalDevice
	{
		#region data

		public delegate bool MessageEvent(Device sender, WACPClassId MsgClassId, DMOIB Object);
		public delegate bool ErrorEvent(Device sender, DDS_WACP_CDLL.FmERROR.CErrEStd.Species Error,
			WACPClassId MsgClassId, DMOIB Object);

		/// <summary>a message from the device</summary>
		public event MessageEvent Message;
		/// <summary>a message being sent to the device</summary>
		public event MessageEvent OutgoingMessage;
		/// <summary>an error reply from the device</summary>
		public event ErrorEvent Error;

		private readonly USBTransport link;
		private bool waiting;

		#endregion

		internal Device(USBTransport transport)
		{
			link = transport;
			link.Open(Received);
		}

		/// <summary>
		/// the outcome of a Request
		/// </summary>
		public class RequestResult
		{
			public enum ResponseType
			{
				Approved,
				Busy,
				Rejected,
				Unexpected,
				Timeout
			}

			internal WACPClassId expected;

			public ResponseType Type { get; internal set; }
		}

		/// <summary>
		/// send a request and wait up to a second for its answer
		/// </summary>
		public RequestResult Request(WACPClassId request, DMOIB obj, WACPClassId response)
		{
			lock (link)
			{
				if (waiting)
					return new RequestResult { Type = RequestResult.ResponseType.Busy };
				waiting = true;
			}
			RequestResult result = new RequestResult { expected = response, Type = RequestResult.ResponseType.Timeout };
			lock (result)
			{
				link.Write(request, obj, result);
				Monitor.Wait(result, 1000);
			}
			lock (link)
				waiting = false;
			return result;
		}

		/// <summary>
		/// send a message; its answer comes as a Message or Error event
		/// </summary>
		public void Send(WACPClassId id, DMOIB obj)
		{
			MessageEvent e = OutgoingMessage;
			if (e != null)
				e(this, id, obj);
			link.Write(id, obj, null);
		}

		private void Received(object tag, WACPClassId id, DMOIB obj, DDS_WACP_CDLL.FmERROR.CErrEStd.Species? error)
		{
			RequestResult result = tag as RequestResult;
			if (result != null)
			{
				lock (result)
				{
					if (error == null)
						result.Type = id.Equals(result.expected) ? RequestResult.ResponseType.Approved :
							RequestResult.ResponseType.Unexpected;
					else
						result.Type = (error == 0) ? RequestResult.ResponseType.Approved :
							RequestResult.ResponseType.Rejected;
					Monitor.Pulse(result);
				}
			}
			else if (error == null)
			{
				MessageEvent e = Message;
				if (e != null)
					e(this, id, obj);
			}
			else
			{
				ErrorEvent e = Error;
				if (e != null)
					e(this, error.Value, id, obj);
			}
		}
	}
}

namespace DDS_WACP_CDLL.FmERROR
{
	/// <summary>
	/// standard error replies
	/// </summary>
	public static class CErrEStd
	{
		/// <summary>
		/// the code of an error reply, 0 meaning no error
		/// </summary>
		public enum Species
		{
			NoError = 0,
			NotSupported = 1
		}
	}
}
