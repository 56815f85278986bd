using System.Collections.Generic;
using WelchAllyn.IO.WACP;

namespace TeltaLin.Tests
{
	/// <summary>
	/// test data: a startup message the device refuses, and a message whose error reply no stress
	/// test claims; its one row is named after the class
	/// </summary>
	[StressName("Faulty")]
	public class FaultyStress : ITeltaLin
	{
		public IEnumerable<TestParams> GetWACPMessages()
		{
			return new TestParams[]
			{
				new TestParams(1, GetType().Name, new WACPClassId(ClassGenus.ControlCOMMAND, 7), new MOIB(99), null)
			};
		}

		public IEnumerable<TestParams> GetStartupWACPMessages()
		{
			return new TestParams[]
			{
				new TestParams(0, "Refused", new WACPClassId(ClassGenus.ParameterRESPONSE, 1), null)
			};
		}

		public int RequestMessageIndex(WACPClassId id, DMOIB obj)
		{
			return TestParams.INVALID_MESSAGE_ID;
		}

		public int ResponseMessageIndex(WACPClassId id, DMOIB obj)
		{
			return TestParams.INVALID_MESSAGE_ID;
		}
	}

	/// <summary>
	/// test data: an ITeltaLin without [StressName], which is not loaded
	/// </summary>
	public class UnnamedStress : FaultyStress
	{
	}
}
