using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelchAllyn.IO.WACP;
using Xunit;

namespace TeltaLin.Tests
{
	public class StressTests
	{
		#region running Stress.exe

		/// <summary>
		/// run Stress.exe under mono, with stdin closed, in a folder that holds only it, the
		/// stand-in and the given files; returns what it printed
		/// </summary>
		private static string Run(string args, params string[] files)
		{
			// A random folder name keeps each run apart from every other run.
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			try
			{
				string exe = Path.Combine(dir, "Stress.exe");
				File.Copy(typeof(TestParams).Assembly.Location, exe);
				File.Copy(typeof(WACPStack).Assembly.Location, Path.Combine(dir, "Wacp.dll"));
				foreach (string f in files)
					File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
				// The path is quoted because the temporary path may contain spaces.
				ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
				psi.WorkingDirectory = dir;
				psi.UseShellExecute = false;
				psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
				using (Process p = Process.Start(psi))
				{
					// The program prints a prompt to press Enter, and a closed input lets it go on
					// without one.
					p.StandardInput.Close();
					// Both streams are read before waiting, so a full pipe cannot block the child
					// while the test waits.
					Task<string> err = p.StandardError.ReadToEndAsync();
					Task<string> output = p.StandardOutput.ReadToEndAsync();
					bool exited = p.WaitForExit(60000);
					// The process is killed on timeout so the folder can be deleted.
					if (!exited)
						p.Kill();
					Assert.True(exited, "Stress.exe hung");
					Assert.True(p.ExitCode == 0, output.Result + err.Result);
					return output.Result + err.Result;
				}
			}
			finally
			{
				// This also runs when an assert throws, since the folder is deleted recursively in
				// the finally block.
				Directory.Delete(dir, true);
			}
		}

		private static double Timespan(string output)
		{
			Match m = Regex.Match(output, @"Timespan \(seconds\)       : ([0-9.]+)");
			Assert.True(m.Success, output);
			// The invariant culture reads the dot as the decimal point on any machine.
			return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
		}

		#endregion

		[Fact]
		public void UnknownFlagPrintsUsageAndKeepsDuration()
		{
			// The unknown -x prints usage, but the run still lasts the 1 second given by -t; the
			// range leaves room for timing slack.
			string output = Run("-t 1 -x");
			Assert.StartsWith("Usage: Stress", output);
			Assert.InRange(Timespan(output), 0.5, 5);
			Assert.Contains("Press Enter to quit", output);
		}

		[Theory]
		[InlineData("-t 1")]
		[InlineData("-t 1 -n 6")]
		public void ExampleCountsRequestsAndResponses(string args)
		{
			string output = Run(args, typeof(ExampleStress).Assembly.Location);
			Timespan(output);
			// Rows are listed from 0 in table order.
			int i = 0;
			foreach (TestParams tp in new ExampleStress().GetWACPMessages())
			{
				Assert.Contains(i++ + ". " + tp.name, output);
				Match m = Regex.Match(output, "^" + tp.name + @" : (\d+)/(\d+) diff = (\S+)$", RegexOptions.Multiline);
				Assert.True(m.Success, output);
				// A row with no request, such as the interval report, must print 0/0 and NA.
				if (tp.request == null)
				{
					Assert.Equal("0/0 NA", m.Groups[1] + "/" + m.Groups[2] + " " + m.Groups[3]);
				}
				else
				{
					Assert.True(int.Parse(m.Groups[1].Value) > 0, m.Value);
					Assert.True(int.Parse(m.Groups[2].Value) > 0, m.Value);
				}
			}
		}

		[Fact]
		public void LoadingSkipsBadFilesAndReportsErrors()
		{
			string junk = Path.Combine(Path.GetTempPath(), "junk.dll");
			File.WriteAllText(junk, "not an assembly");
			string output = Run("-t 1", typeof(FaultyStress).Assembly.Location, junk);
			Timespan(output);
			Assert.Contains("0. FaultyStress", output);
			Assert.DoesNotContain("UnnamedStress", output);
			// The device answers this ParameterRESPONSE with NotSupported, so its Request reports
			// Rejected.
			Assert.Contains("Refused result = Rejected", output);
			// A command sent without Request gets a NoError reply, which still arrives as an Error
			// event that no stress test claims.
			Assert.Contains("Error: MsgClassID = ControlCOMMAND.7, ObjectClassID = 99", output);
		}
	}
}
