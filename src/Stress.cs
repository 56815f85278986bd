using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using WelchAllyn.IO;
using WelchAllyn.IO.WACP;

namespace TeltaLin
{
	static class Stress
	{
		#region data

		private static bool stress = true;
		private static Random random = new Random();
		private static IList<TestParams> TestMessages = new List<TestParams>();
		private static IList<int> availableMessages = new List<int>();
		private static IList<ITeltaLin> stresslets = new List<ITeltaLin>();
		private static int maxSend = 0;
		private static IList<WACPClassId> messagesSent = new List<WACPClassId>();

		private static int stressDuration;
		private static DateTime start, stop;

		private static Device d;

		#endregion

		#region utility methods

		private static void Usage()
		{
			Console.WriteLine("Usage: {0}\n" +
				"\t[-t <duration is seconds, default 30>]\n" +
				"\t[-n <number of messages to queue, default 1+(total/2)]",
				Path.GetFileNameWithoutExtension(Application.ExecutablePath));
		}

		#endregion

		#region main

		static void Main(string[] args)
		{
			// process commandline flags
			stressDuration = 30;
			// Any bad or unknown flag prints the usage and stops parsing. The defaults are kept. A
			// value that is not a number throws from int.Parse.
			for (int i = 0; i < args.Length;)
			{
				switch (args[i])
				{
					case "-t":
						if (++i >= args.Length)
						{
							Usage();
							i = args.Length;
							break;
						}
						int seconds = int.Parse(args[i]);
						if (seconds > 0)
						{
							stressDuration = seconds;
							++i;
						}
						else
						{
							Usage();
							i = args.Length;
						}
						break;
					case "-n":
						if (++i >= args.Length)
						{
							Usage();
							i = args.Length;
							break;
						}
						int total = int.Parse(args[i]);
						if (total > 0)
						{
							maxSend = total;
							++i;
						}
						else
						{
							Usage();
							i = args.Length;
						}
						break;
					default:
						Usage();
						i = args.Length;
						break;
				}
			}

			// load the tests
			LoadTests();

			// set random seed
			int seed = random.Next(65535);
			Console.WriteLine("Random seed = {0}", seed);
			random = new Random(seed);

			WACPStack s = new WACPStack();
			s.Connected += new ConnectEvent(stack_Connected);

			s.AddTransport(new USBTransport());

			// send and receive WACP messages for a while...
			System.Threading.Thread.Sleep(1000 * stressDuration);

			// signal to threads to exit...
			stress = false;
			// Time runs from the connect event, not from program start. If the device never
			// connects, start keeps its default value.
			stop = DateTime.Now;
			TimeSpan elapsed = stop - start;

			// wait a bit for all inflight messages to execute
			System.Threading.Thread.Sleep(2000);

			// shutdown...
			s.Stop();

			// final output
			Console.SetCursorPosition(0, TestMessages.Count + 3);
			Console.WriteLine("Timespan (seconds)       : {0}", elapsed.TotalSeconds);
			for (int i = 0; i < TestMessages.Count; ++i)
			{
				Console.WriteLine("{0} : {1}/{2} diff = {3}",
					TestMessages[i].name, TestMessages[i].numRequests,
					TestMessages[i].numResponses,
					(TestMessages[i].request == null) ? "NA" : "" + (TestMessages[i].numRequests -
						TestMessages[i].numResponses));
			}
			Console.WriteLine("Press Enter to quit");
			Console.ReadLine();
		}
		#endregion

		#region test code

		private static void LoadTests()
		{
			List<Type> types = new List<Type>();
			foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath), "*.dll"))
			{
				Assembly a;
				try
				{
					// DLLs that cannot be loaded as assemblies are skipped.
					a = Assembly.LoadFile(f);
				}
				catch (Exception)
				{
					continue;
				}
				foreach (Type t in a.GetExportedTypes())
				{
					// A type is used only if it implements ITeltaLin and has exactly one
					// StressNameAttribute. It must also have a public constructor with no
					// parameters, or the Invoke below fails.
					if (typeof(ITeltaLin).IsAssignableFrom(t))
					{
						Object[] attrs = t.GetCustomAttributes(typeof(StressNameAttribute), false);
						if (attrs.Length == 1)
						{
							types.Add(t);
						}
					}
				}
			}

			// load each test
			foreach (Type t in types)
			{
				// magical casting goes here
				ConstructorInfo ctor = t.GetConstructor(Type.EmptyTypes);
				ITeltaLin s = ctor.Invoke(new object[0]) as ITeltaLin;

				// create transmit/request messages list
				stresslets.Add(s);
				foreach (TestParams tp in s.GetWACPMessages())
				{
					// Each message gets its row in the table as its index. RequestMessageIndex and
					// ResponseMessageIndex must return this same index.
					tp.index = TestMessages.Count;
					TestMessages.Add(tp);
				}
			}
			DrawTable();
		}

		#endregion

		#region start the test

		/// <summary>
		/// stack has connected...
		/// </summary>
		/// <param name="sender">the stack object</param>
		static void stack_Connected(IMedicalDevice sender)
		{
			// start the session...
			d = sender as Device;

			// send the startup WACP messages
			foreach (ITeltaLin stresslet in stresslets)
			{
				// Startup messages are sent one at a time and wait for their result, before the
				// event handlers are hooked up. So they are not counted in the table. Only results
				// other than Approved or Busy are printed.
				foreach (TestParams tp in stresslet.GetStartupWACPMessages())
				{
					Device.RequestResult result =
						d.Request(tp.request, tp.requestObj, tp.response);
					switch (result.Type)
					{
						case Device.RequestResult.ResponseType.Approved:
						case Device.RequestResult.ResponseType.Busy:
							break;
						default:
							Console.WriteLine(tp.name + " result = " + result.Type);
							break;
					}
				}
			}

			// register for all message events
			d.Message += new Device.MessageEvent(d_Message);
			d.OutgoingMessage += new Device.MessageEvent(d_OutgoingMessage);
			d.Error += new Device.ErrorEvent(d_Error);

			// mark the beginning...
			start = DateTime.Now;

			// send an initial set of requests...
			for (int i = 0; i < TestMessages.Count; ++i)
			{
				// Entries that only receive messages never go into the pool.
				if (TestMessages[i].request != null)
					availableMessages.Add(i);
			}
			// Size of the first batch: half the messages plus one, capped at 25. For example, 10
			// messages give 1 + 10*50/100 = 6. Each response then sends one more message, so the
			// batch size stays the number of requests in flight.
			int defaultsendall = (TestMessages.Count == 0) ? 0 : 1 + (TestMessages.Count * 50 / 100);
			defaultsendall = (defaultsendall > 25) ? 25 : defaultsendall;
			// A -n value replaces the computed size and ignores the cap of 25.
			if (maxSend > 0)
				defaultsendall = maxSend;

			// initial threshold for sends...
			for (int i = 0; i < defaultsendall; ++i)
				SendRandomMessage();
		}

		#endregion

		#region refresh the stack after each response is received...

		/// <summary>
		/// Error event, count it...
		/// </summary>
		static bool d_Error(Device sender, DDS_WACP_CDLL.FmERROR.CErrEStd.Species Error, WACPClassId MsgClassId, DMOIB Object)
		{
			int index = TestParams.INVALID_MESSAGE_ID;
			lock (TestMessages)
			{
				// find this message in the list...
				foreach (ITeltaLin stresslet in stresslets)
				{
					index = stresslet.RequestMessageIndex(MsgClassId, Object);
					if (index != TestParams.INVALID_MESSAGE_ID)
						break;
				}
				if (index != TestParams.INVALID_MESSAGE_ID)
				{
					// Marks go in column 25 onward. The count is taken modulo 90, so the row wraps
					// back and overwrites old marks. A means an error code of zero, N any other
					// code.
					Console.SetCursorPosition(TestMessages[index].numResponses % 90 + 25, index);
					Console.Write((Error == 0) ? "A" :"N");
					TestMessages[index].numResponses++;

				}
				else
				{
					// A message that no test claims is printed below the table. It does not go
					// back into the pool, so one fewer request stays in flight.
					System.Diagnostics.Debug.Assert(false);
					Console.SetCursorPosition(0, TestMessages.Count + 1);
					Console.WriteLine("Error: MsgClassID = {0}, ObjectClassID = {1}", MsgClassId,
						((MOIB)Object).ObjectClassId);
					return true;
				}
			}

			// refresh the sender...
			lock (availableMessages)
			{
				// An error still completes the request, so the message goes back into the pool and
				// another is sent. This keeps the number in flight the same.
				availableMessages.Add(index);
			}
			SendRandomMessage();
			return true;
		}

		/// <summary>
		/// new message is being sent
		/// </summary>
		static bool d_OutgoingMessage(Device sender, WACPClassId MsgClassId, DMOIB Object)
		{
			int index = TestParams.INVALID_MESSAGE_ID;
			lock (TestMessages)
			{
				// find this message in the list...
				foreach (ITeltaLin stresslet in stresslets)
				{
					index = stresslet.RequestMessageIndex(MsgClassId, Object);
					if (index != TestParams.INVALID_MESSAGE_ID)
						break;
				}
				if (index != TestParams.INVALID_MESSAGE_ID)
				{
					Console.SetCursorPosition(TestMessages[index].numRequests % 90 + 25, index);
					Console.Write("?");
					TestMessages[index].numRequests++;
				}
			}
			return true;
		}

		/// <summary>
		/// response message has arrived, update the table...
		/// </summary>
		/// <param name="sender">the device that generated the event</param>
		/// <param name="MsgClassId">the WACP response class id</param>
		/// <param name="Object">the WACP response class object</param>
		static bool d_Message(Device sender, WACPClassId MsgClassId, DMOIB Object)
		{
			int index = TestParams.INVALID_MESSAGE_ID;
			foreach (ITeltaLin stresslet in stresslets)
			{
				index = stresslet.ResponseMessageIndex(MsgClassId, Object);
				if (index != TestParams.INVALID_MESSAGE_ID)
					break;
			}

			// Interval reports come unasked and are not replies to our requests. They must not put
			// an entry back into the pool or start another send.
			if (MsgClassId.Genus == ClassGenus.IntervalREPORT)
				return false;

			lock (TestMessages)
			{
				if (index != TestParams.INVALID_MESSAGE_ID)
				{
					Console.SetCursorPosition(TestMessages[index].numResponses % 90 + 25, index);
					Console.Write("+");
					TestMessages[index].numResponses++;
				}
			}

			// add & resend...
			lock (availableMessages)
			{
				// Only entries that have a request go back into the pool. Entries that only
				// receive messages would otherwise be drawn by SendRandomMessage.
				if (index != TestParams.INVALID_MESSAGE_ID && TestMessages[index].request != null)
				{
					availableMessages.Add(index);
				}
			}
			if (index != TestParams.INVALID_MESSAGE_ID && TestMessages[index].request != null)
				SendRandomMessage();
			return true;
		}

		private static void SendRandomMessage()
		{
			if (!stress)
				return;

			lock (availableMessages)
			{
				int index;

				// Every entry is already in flight, as when -n asks for more than there are.
				if (availableMessages.Count == 0)
					return;

				do
				{
					// Pick a random pool entry until it has a request. Entries are added only
					// when they have a request, so the pool holds no null request. The lock
					// is also what keeps two response threads from drawing the same entry.
					index = availableMessages[random.Next(availableMessages.Count)];
				} while (TestMessages[index].request == null);

				messagesSent.Add(TestMessages[index].request);
				d.Send(TestMessages[index].request, TestMessages[index].requestObj);
				// Take the entry out of the pool once it has been sent. It comes back only when a
				// response or error for it arrives, so each message has at most one request in
				// flight.
				availableMessages.Remove(index);
			}
		}

		#endregion

		#region draw empty table of data

		/// <summary>
		/// draw the empty table to fill with data...
		/// </summary>
		private static void DrawTable()
		{
			lock (TestMessages)
			{
				// One table row per message, plus room below it for the error line and the
				// summary.
				try
				{
					Console.SetWindowSize(120, TestMessages.Count + 5);
					Console.SetBufferSize(120, 3 * TestMessages.Count + 5);
				}
				catch (NotImplementedException)
				{
					// Mono's terminal driver cannot size its buffer; the terminal keeps its size.
				}
				for (int i = 0; i < TestMessages.Count; ++i)
				{
					Console.SetCursorPosition(0, i);
					Console.Write(i + ". " + TestMessages[i].name);
				}
			}
			Console.SetCursorPosition(0, TestMessages.Count + 1);
		}

		#endregion
	}

	/// <summary>
	/// class to hold all test data...
	/// </summary>
	public class TestParams
	{
		public const int INVALID_MESSAGE_ID = -1;

		public int id;
		public int index;
		public string name;
		public WACPClassId request;
		public DMOIB requestObj;
		public WACPClassId response;
		public int numRequests, numResponses;

		/// <summary>
		/// constructor...
		/// </summary>
		public TestParams(int testID, string testname, WACPClassId req, DMOIB obj, WACPClassId res)
		{
			id = testID;
			name = testname;
			request = req;
			requestObj = obj;
			response = res;
			numRequests = numResponses = 0;
		}

		public TestParams(int testID, string testname, WACPClassId req, WACPClassId res)
			: this(testID, testname, req, null, res)
		{
		}
	}

	/// <summary>
	/// interface for stress tests, via reflection...
	/// </summary>
	public interface ITeltaLin
	{
		/// <summary>
		/// get all message classes to send and expect
		/// </summary>
		IEnumerable<TestParams> GetWACPMessages();

		/// <summary>
		/// test the id/object to see if is this stress test
		/// </summary>
		/// <param name="id">WACP message class id</param>
		/// <param name="obj">WACP message class object</param>
		/// <returns>-1 if not this stress test</returns>
		int RequestMessageIndex(WACPClassId id, DMOIB obj);

		/// <summary>
		/// test the id/object to see if is this stress test
		/// </summary>
		/// <param name="id">WACP message class id</param>
		/// <param name="obj">WACP message class object</param>
		/// <returns>-1 if not this stress test</returns>
		int ResponseMessageIndex(WACPClassId id, DMOIB obj);

		IEnumerable<TestParams> GetStartupWACPMessages();
	}
}
