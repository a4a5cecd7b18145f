// Stand-in for csUnit: the attributes and the assertion that test assemblies written with csUnit use.
using System;

namespace csUnit
{
	/// <summary>
	/// Marks a public class whose tests the runner runs.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TestFixtureAttribute : Attribute
	{
	}

	/// <summary>
	/// Marks a public method of a fixture as a test.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TestAttribute : Attribute
	{
	}

	/// <summary>
	/// Makes a test skipped, with a reason.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class IgnoreAttribute : Attribute
	{
		public IgnoreAttribute(string reason)
		{
			Reason = reason;
		}

		public string Reason { get; }
	}

	/// <summary>
	/// Thrown by a failed assertion; the runner reports the test as failed.
	/// </summary>
	public class AssertionFailedException : Exception
	{
		public AssertionFailedException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Assertions that fail a test.
	/// </summary>
	public static class Assert
	{
		/// <summary>
		/// Fails the test with the message unless the condition holds.
		/// </summary>
		public static void True(bool condition, string message)
		{
			if (condition == false)
			{
				throw new AssertionFailedException(message);
			}
		}
	}
}
