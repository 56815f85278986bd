// Stand-in for the WACP library's IO part and for the device at the far end of the USB cable:
// no real USB link is opened, the device's answers are computed here from what is sent to it.
using System;
using System.Collections.Generic;
using System.Threading;
using WelchAllyn.IO.WACP;

namespace WelchAllyn.IO
{
	/// <summary>
	/// a device, as the stack hands it over once connected
	/// </summary>
	public interface IMedicalDevice
	{
	}

	/// <summary>
	/// raised by the stack once a device has connected
	/// </summary>
	public delegate void ConnectEvent(IMedicalDevice sender);

	/// <summary>
	/// The USB link, with the stand-in device on its far end. The device answers each message in
	/// order on the receive thread, after about a millisecond, and sends an IntervalREPORT about
	/// every 100 ms while the link is open.
	/// </summary>
	public class USBTransport
	{
		#region data

		/// <summary>
		/// an answer from the device: an error reply when error has a value, else a message
		/// </summary>
		internal delegate void ReceiveEvent(object tag, WACPClassId id, DMOIB obj,
			DDS_WACP_CDLL.FmERROR.CErrEStd.Species? error);

		private const int ReportSpecies = 1;

		private readonly Queue<object[]> queue = new Queue<object[]>();
		private ReceiveEvent received;
		private Thread receiver;
		private bool open;

		#endregion

		#region link

		internal void Open(ReceiveEvent handler)
		{
			received = handler;
			open = true;
			receiver = new Thread(Receive);
			receiver.IsBackground = true;
			receiver.Start();
		}

		/// <summary>
		/// queue a message for the device; tag comes back with its answer
		/// </summary>
		internal void Write(WACPClassId id, DMOIB obj, object tag)
		{
			lock (queue)
			{
				queue.Enqueue(new object[] { id, obj, tag });
				Monitor.Pulse(queue);
			}
		}

		/// <summary>
		/// close the link; no answer or report comes after this returns
		/// </summary>
		internal void Close()
		{
			lock (queue)
			{
				open = false;
				Monitor.Pulse(queue);
			}
			receiver.Join();
		}

		#endregion

		#region the device

		private void Receive()
		{
			DateTime report = DateTime.Now.AddMilliseconds(100);
			while (true)
			{
				object[] m = null;
				lock (queue)
				{
					while (open && queue.Count == 0 && DateTime.Now < report)
						Monitor.Wait(queue, 10);
					if (!open)
						return;
					if (queue.Count > 0 && DateTime.Now < report)
						m = queue.Dequeue();
				}
				if (m == null)
				{
					report = DateTime.Now.AddMilliseconds(100);
					received(null, new WACPClassId(ClassGenus.IntervalREPORT, ReportSpecies), null, null);
				}
				else
				{
					// a USB round trip
					Thread.Sleep(1);
					Answer((WACPClassId)m[0], (DMOIB)m[1], m[2]);
				}
			}
		}

		/// <summary>
		/// a request gets its response, a command is carried out, anything else is refused
		/// </summary>
		private void Answer(WACPClassId id, DMOIB obj, object tag)
		{
			switch (id.Genus)
			{
				case ClassGenus.ParameterREQUEST:
					received(tag, new WACPClassId(ClassGenus.ParameterRESPONSE, id.Species), obj, null);
					break;
				case ClassGenus.ControlCOMMAND:
					received(tag, id, obj, DDS_WACP_CDLL.FmERROR.CErrEStd.Species.NoError);
					break;
				default:
					received(tag, id, obj, DDS_WACP_CDLL.FmERROR.CErrEStd.Species.NotSupported);
					break;
			}
		}

		#endregion
	}
}
