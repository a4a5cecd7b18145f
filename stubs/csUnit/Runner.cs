// Stand-in for csUnitCmd, csUnit's command-line runner: runs the tests of the assemblies that a
//  recipe lists and writes their results as XML.  Called as csUnitCmd /recipe:PATH /xml:PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace csUnit
{
	/// <summary>
	/// Runs the tests that a recipe lists.
	/// </summary>
	public static class Runner
	{
		public static void Main(string[] args)
		{
			Stopwatch watch = Stopwatch.StartNew();
			XElement recipe = XElement.Load(Argument(args, "/recipe:"));
			List<XElement> assemblies = new List<XElement>();
			foreach (XElement entry in recipe.Elements("Assembly"))
			{
				assemblies.Add(RunAssembly((string)entry.Attribute("Path")));
			}

			XElement results = new XElement("test-results");
			Summarize(results, assemblies.SelectMany(assembly => assembly.Elements("test")), watch);
			results.Add(assemblies);
			results.Save(Argument(args, "/xml:"));
		}

		/// <summary>
		/// The value of the command-line argument that starts with the prefix.
		/// </summary>
		static string Argument(string[] args, string prefix)
		{
			string arg = args.First(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
			return arg.Substring(prefix.Length);
		}

		/// <summary>
		/// Loads an assembly and runs each test of each of its fixtures.
		/// </summary>
		static XElement RunAssembly(string path)
		{
			Stopwatch watch = Stopwatch.StartNew();
			Assembly assembly = Assembly.LoadFrom(path);
			List<XElement> tests = new List<XElement>();
			foreach (Type fixture in assembly.GetExportedTypes().Where(type => type.IsDefined(typeof(TestFixtureAttribute))))
			{
				object instance = Activator.CreateInstance(fixture);
				foreach (MethodInfo method in fixture.GetMethods().Where(m => m.IsDefined(typeof(TestAttribute))))
				{
					XElement test = new XElement("test", new XAttribute("name", fixture.FullName + "." + method.Name));
					RunTest(test, instance, method);
					tests.Add(test);
				}
			}

			XElement result = new XElement("assembly", new XAttribute("name", assembly.GetName().Name));
			Summarize(result, tests, watch);
			result.Add(tests);
			return result;
		}

		/// <summary>
		/// Runs one test and records its result, and for all but a pass, the reason.
		/// </summary>
		static void RunTest(XElement test, object instance, MethodInfo method)
		{
			string result = "passed";
			string reason = null;
			IgnoreAttribute ignore = method.GetCustomAttribute<IgnoreAttribute>();
			if (ignore != null)
			{
				result = "skipped";
				reason = ignore.Reason;
			}
			else
			{
				try
				{
					method.Invoke(instance, null);
				}
				catch (TargetInvocationException e) when (e.InnerException is AssertionFailedException)
				{
					result = "failed";
					reason = e.InnerException.Message;
				}
				catch (TargetInvocationException e)
				{
					result = "error";
					reason = e.InnerException.GetType().FullName + ": " + e.InnerException.Message;
				}
			}
			test.SetAttributeValue("test-result", result);
			test.SetAttributeValue("reason", reason);
		}

		/// <summary>
		/// Sets the counts of the tests' results and the elapsed time on an element.
		/// </summary>
		static void Summarize(XElement element, IEnumerable<XElement> tests, Stopwatch watch)
		{
			List<string> results = tests.Select(test => (string)test.Attribute("test-result")).ToList();
			element.SetAttributeValue("total", results.Count);
			element.SetAttributeValue("passed", results.Count(result => result == "passed"));
			element.SetAttributeValue("failures", results.Count(result => result == "failed"));
			element.SetAttributeValue("errors", results.Count(result => result == "error"));
			element.SetAttributeValue("skipped", results.Count(result => result == "skipped"));
			element.SetAttributeValue("duration", watch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture));
		}
	}
}
