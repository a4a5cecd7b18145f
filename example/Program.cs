// Does NAnt's part for the <csunit> task: reads a build file, creates a task for each csunit
//  element, sets its attributes and its assemblies element, and calls it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

using BelviRex.Build.Tasks;
using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Types;

namespace CsUnitExample
{
	public static class Program
	{
		/// <summary>
		/// Runs the csunit elements of the build file named by the first argument.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				XmlDocument build = new XmlDocument();
				build.Load(args[0]);
				string buildFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]));
				string baseDirectory = Path.GetFullPath(Path.Combine(buildFolder, build.DocumentElement.GetAttribute("basedir")));

				foreach (XmlElement element in build.DocumentElement.SelectNodes("csunit"))
				{
					CsUnitTask task = new CsUnitTask();
					task.Project = new Project { BaseDirectory = baseDirectory };
					foreach (XmlAttribute attribute in element.Attributes)
					{
						Property<TaskAttributeAttribute>(attribute.Name, a => a.Name).SetValue(task, attribute.Value);
					}
					foreach (XmlElement child in element.SelectNodes("*"))
					{
						FileSet fileSet = new FileSet { BaseDirectory = baseDirectory };
						foreach (XmlElement include in child.SelectNodes("include"))
						{
							fileSet.Includes.Add(include.GetAttribute("name"));
						}
						Property<BuildElementAttribute>(child.Name, a => a.Name).SetValue(task, fileSet);
					}
					task.Execute();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("BUILD FAILED");
				Console.WriteLine(e.Message);
				return 1;
			}

			Console.WriteLine("BUILD SUCCEEDED");
			return 0;
		}

		/// <summary>
		/// The property of CsUnitTask whose attribute of type T has the name.
		/// </summary>
		static PropertyInfo Property<T>(string name, Func<T, string> nameOf) where T : Attribute
		{
			PropertyInfo property = typeof(CsUnitTask).GetProperties().FirstOrDefault(p => p.GetCustomAttributes<T>().Any(attribute => nameOf(attribute) == name));
			if (property == null)
			{
				throw new BuildException(String.Format("<csunit> has no '{0}'.", name));
			}
			return property;
		}
	}
}
