/*
 * Tests set CsUnitTask's properties directly, run it through Run, which sends Console.Out to a
 * StringWriter and catches whatever Execute throws, and then check the captured log text and the
 * exception's type, message or fields. All paths are built from Root. NewTask gives each test a
 * project based at Root and the runner's path. Logged reads values printed after a label, and
 * Rejected bundles NewTask and Run for the input checks.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

using BelviRex.Build.Tasks;
using NAnt.Core;
using NAnt.Core.Types;
using Xunit;

namespace BelviRex.Build.Tasks.Tests
{
	/// <summary>
	/// Runs CsUnitTask as the example host does, through the csUnitCmd stand-in and the sample
	///  test assemblies built by the README's command.  One class, so that the console is
	///  captured by one test at a time.
	/// </summary>
	public class CsUnitTaskTests
	{
		/// <summary>
		/// Four steps up from the test binaries' folder: from tests/bin/Debug/net10.0 this lands on
		/// the folder that holds stubs and samples.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
		static readonly string Program = Path.Combine(Root, "stubs/csUnit/bin/Debug/net10.0/csUnitCmd");
		static readonly string PassingSample = Path.Combine(Root, "samples/PassingSample/bin/Debug/net10.0/PassingSample.dll");

		static CsUnitTask NewTask()
		{
			CsUnitTask task = new CsUnitTask();
			task.Project = new Project { BaseDirectory = Root };
			task.Program = Program;
			return task;
		}

		static FileSet Includes(string pattern)
		{
			FileSet fileSet = new FileSet { BaseDirectory = Root };
			fileSet.Includes.Add(pattern);
			return fileSet;
		}

		/// <summary>
		/// Executes the task with the console captured; gives back its log and what it threw.
		/// </summary>
		static string Run(CsUnitTask task, out Exception thrown)
		{
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			thrown = null;
			try
			{
				task.Execute();
			}
			catch (Exception e)
			{
				thrown = e;
			}
			finally
			{
				// Restored in finally so a throwing task cannot leave the console redirected for
				// later tests.
				Console.SetOut(console);
			}
			return log.ToString();
		}

		static string Logged(string log, string label)
		{
			// Takes the rest of the line after the label and whitespace, because . stops at a
			// newline; for example "Recipe File: /tmp/a.tmp" gives "/tmp/a.tmp". Trim drops a
			// trailing carriage return, and no match gives an empty string.
			return Regex.Match(log, Regex.Escape(label) + @"\s+(.*)").Groups[1].Value.Trim();
		}

		[Fact]
		public void AssemblyAttributeRunsTheSampleAndDeletesTemporaryFiles()
		{
			CsUnitTask task = NewTask();
			// Relative to the base directory, not to the working directory.
			task.Assembly = Path.GetRelativePath(Root, PassingSample);
			string log = Run(task, out Exception thrown);

			Assert.Null(thrown);
			// ArithmeticTests has three tests and one carries Ignore, which gives 3 total, 2
			// passed and 1 skipped.
			Assert.Matches(@"\t\tTotal:\s+3\n\t\tPassed:\s+2\n\t\tFailures:\s+0\n\t\tErrors:\s+0\n\t\tSkipped:\s+1", log);
			Assert.Contains("\t\tAssembly: PassingSample", log);
			Assert.Contains("Test: PassingSample.ArithmeticTests.Addition", log);
			Assert.Matches(@"Division\s+Result:\s+skipped\s+Reason:\s+Division is not written yet", log);
			Assert.Contains("[csunit] Test Result: Passed", log);
			// The paths the task logged for its recipe and output must be gone once it finishes.
			Assert.False(File.Exists(Logged(log, "Recipe File:")));
			Assert.False(File.Exists(Logged(log, "Output File:")));
		}

		[Fact]
		public void AssembliesElementFailsTheBuildAfterLoggingReasons()
		{
			CsUnitTask task = NewTask();
			// The pattern matches both sample DLLs under Root, so FailingSample's results are
			// expected to fail the whole build.
			task.Assemblies = Includes("samples/*/bin/Debug/net10.0/*Sample.dll");
			string log = Run(task, out Exception thrown);

			Assert.IsType<BuildException>(thrown);
			Assert.Equal("Tests failed.", thrown.Message);
			Assert.Contains("Assembly: FailingSample", log);
			Assert.Contains("Assembly: PassingSample", log);
			// ParsesNegative's assertion throws AssertionFailedException, which the runner reports
			// as failed with the assertion's message.
			Assert.Matches(@"ParsesNegative\s+Result:\s+failed\s+Reason:\s+""-7"" should parse to 7", log);
			// int.Parse throws FormatException on "forty-two", which the runner reports as error,
			// prefixed with the exception type's name.
			Assert.Matches(@"ParsesWords\s+Result:\s+error\s+Reason:\s+System.FormatException", log);
			Assert.Contains("[csunit] Test Result: Failed", log);
		}

		[Fact]
		public void RecipeAttributeRunsTheRecipeAndKeepsIt()
		{
			string recipe = Path.GetTempFileName();
			File.WriteAllText(recipe, String.Format("<Recipe><Assembly Path=\"{0}\"/></Recipe>", PassingSample));
			CsUnitTask task = NewTask();
			// The recipe is given by bare file name, so the base directory must be the temp folder
			// for it to resolve.
			task.Project.BaseDirectory = Path.GetDirectoryName(recipe);
			task.Recipe = Path.GetFileName(recipe);
			string log = Run(task, out Exception thrown);

			Assert.Null(thrown);
			Assert.Contains("Assembly: PassingSample", log);
			Assert.True(File.Exists(recipe));
			File.Delete(recipe);
		}

		[Fact]
		public void OutputAttributeKeepsTheResults()
		{
			// A GUID name keeps runs from clashing. Only the file name is passed, so it resolves
			// against the temp base directory.
			string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			CsUnitTask task = NewTask();
			task.Project.BaseDirectory = Path.GetTempPath();
			task.Assembly = PassingSample;
			task.Output = Path.GetFileName(output);
			Run(task, out Exception thrown);

			Assert.Null(thrown);
			XmlDocument results = new XmlDocument();
			results.Load(output);
			Assert.Equal("3", results.DocumentElement.GetAttribute("total"));
			File.Delete(output);
		}

		[Theory]
		[InlineData("no/such/csUnitCmd")]
		[InlineData("")]
		public void MissingProgramIsNotFound(string program)
		{
			CsUnitTask task = NewTask();
			task.Assembly = PassingSample;
			task.Program = program;
			Run(task, out Exception thrown);

			Assert.IsType<FileNotFoundException>(thrown);
		}

		[Fact]
		public void InputsAreChecked()
		{
			// With no input the error names all three alternatives. Assembly together with Recipe
			// is rejected under "assembly". A file set that matches nothing reports "(multiple)",
			// and a single missing file is named as given.
			Assert.Equal("assemblies/assembly/recipe", Rejected<ArgumentException>(task => { }).ParamName);
			Assert.Equal("assembly", Rejected<ArgumentException>(task => { task.Assembly = PassingSample; task.Recipe = PassingSample; }).ParamName);
			Assert.Equal("(multiple)", Rejected<FileNotFoundException>(task => task.Assemblies = Includes("no/such/*.dll")).FileName);
			Assert.Equal("no-such.dll", Rejected<FileNotFoundException>(task => task.Assembly = "no-such.dll").FileName);
			Assert.Equal("no-such.recipe", Rejected<FileNotFoundException>(task => task.Recipe = "no-such.recipe").FileName);
		}

		static T Rejected<T>(Action<CsUnitTask> setUp) where T : Exception
		{
			CsUnitTask task = NewTask();
			setUp(task);
			Run(task, out Exception thrown);
			// xUnit's IsType fails unless the type is exactly T, and it returns the exception cast
			// to T.
			return Assert.IsType<T>(thrown);
		}
	}
}
