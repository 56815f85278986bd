/*
 * Tags a class with one name string, set by the constructor and read or replaced through Name; at
 * most one per class, and subclasses do not inherit it.
 */
using System;
using System.Windows.Forms;
using WelchAllyn;

namespace TeltaLin
{
	/// <summary>
	/// Attribute that allows setting Property Name
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=false, Inherited=false)]
	public class StressNameAttribute : Attribute
	{
		private string name;

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		public StressNameAttribute( string n )
		{
			name = n;
		}
	}
}
