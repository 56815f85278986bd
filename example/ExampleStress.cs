/*
 * Defines the Example stress test's message table: which message classes the device is sent, under
 * which row index and name they are reported, and how a seen message class and object are mapped
 * back to that row. The startup messages are built apart from the table, so the two index lookups
 * never return them.
 */
using System.Collections.Generic;
using WelchAllyn.IO.WACP;

namespace TeltaLin
{
	/// <summary>
	/// example stress test: reads, a command and the device's interval report
	/// </summary>
	[StressName("Example")]
	public class ExampleStress : ITeltaLin
	{
		#region data

		/// <summary>
		/// Rows 2 and 3 share one request class and differ only in their MOIB instance, so the
		/// lookups can tell them apart only by that object.
		/// </summary>
		private readonly IList<TestParams> messages = new List<TestParams>
		{
			new TestParams(1, "Read status", new WACPClassId(ClassGenus.ParameterREQUEST, 1),
				new WACPClassId(ClassGenus.ParameterRESPONSE, 1)),
			new TestParams(2, "Read upper limit", new WACPClassId(ClassGenus.ParameterREQUEST, 2), new MOIB(10),
				new WACPClassId(ClassGenus.ParameterRESPONSE, 2)),
			new TestParams(3, "Read lower limit", new WACPClassId(ClassGenus.ParameterREQUEST, 2), new MOIB(11),
				new WACPClassId(ClassGenus.ParameterRESPONSE, 2)),
			new TestParams(4, "Silence alarm", new WACPClassId(ClassGenus.ControlCOMMAND, 3), null),
			new TestParams(5, "Interval report", null, new WACPClassId(ClassGenus.IntervalREPORT, 1))
		};

		#endregion

		#region ITeltaLin

		public IEnumerable<TestParams> GetWACPMessages()
		{
			return messages;
		}

		public IEnumerable<TestParams> GetStartupWACPMessages()
		{
			// Both rows carry index 0 and are newly built on each call.
			return new TestParams[]
			{
				new TestParams(0, "Start session", new WACPClassId(ClassGenus.ControlCOMMAND, 9), null),
				new TestParams(0, "Read device", new WACPClassId(ClassGenus.ParameterREQUEST, 9),
					new WACPClassId(ClassGenus.ParameterRESPONSE, 9))
			};
		}

		/// <summary>
		/// Scans rows in table order and returns the first match: the class is compared by genus
		/// and species, but the object by reference, so another MOIB with the same class id does
		/// not match.
		/// </summary>
		public int RequestMessageIndex(WACPClassId id, DMOIB obj)
		{
			foreach (TestParams tp in messages)
			{
				if (Equals(tp.request, id) && tp.requestObj == obj)
					return tp.index;
			}
			return TestParams.INVALID_MESSAGE_ID;
		}

		public int ResponseMessageIndex(WACPClassId id, DMOIB obj)
		{
			// the device answers with the request's object, so it tells rows of one id apart
			foreach (TestParams tp in messages)
			{
				// A null response, as in the command row, never equals a non-null id, so such rows
				// are never found here.
				if (Equals(tp.response, id) && tp.requestObj == obj)
					return tp.index;
			}
			return TestParams.INVALID_MESSAGE_ID;
		}

		#endregion
	}
}
