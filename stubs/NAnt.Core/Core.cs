// Stand-in for NAnt: the task base, project, log level and build exception that the <csunit> task
//  calls, and what a host needs to set a task going.
using System;
using System.Reflection;

using NAnt.Core.Attributes;

namespace NAnt.Core
{
	/// <summary>
	/// Base of a build task: the host sets its project and calls Execute.
	/// </summary>
	public abstract class Task
	{
		/// <summary>
		/// The project the task runs in.
		/// </summary>
		public Project Project { get; set; }

		/// <summary>
		/// The task's name from its TaskName attribute, in brackets, such as [csunit].
		/// </summary>
		public string LogPrefix {
			get { return String.Format("[{0}]", GetType().GetCustomAttribute<TaskNameAttribute>().Name); }
		}

		/// <summary>
		/// Runs the task.
		/// </summary>
		public void Execute()
		{
			ExecuteTask();
		}

		/// <summary>
		/// Does the work of the task.
		/// </summary>
		protected abstract void ExecuteTask();

		/// <summary>
		/// Writes a formatted line to the console.
		/// </summary>
		public void Log(Level messageLevel, string message, params object[] args)
		{
			Console.WriteLine(message, args);
		}
	}

	/// <summary>
	/// The build project a task runs in.
	/// </summary>
	public class Project
	{
		/// <summary>
		/// The directory that relative paths of the project are resolved against.
		/// </summary>
		public string BaseDirectory { get; set; }
	}

	/// <summary>
	/// The level of a log line.
	/// </summary>
	public enum Level
	{
		Info
	}

	/// <summary>
	/// Thrown by a task to fail the build.
	/// </summary>
	public class BuildException : Exception
	{
		public BuildException(string message) : base(message)
		{
		}
	}
}
