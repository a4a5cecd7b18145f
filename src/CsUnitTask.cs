using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Types;

namespace BelviRex.Build.Tasks
{
	/// <summary>
	/// Task for executing csUnit tests and capturing their output.
	/// </summary>
	[TaskName("csunit")]
	public class CsUnitTask : Task
	{
		/// <summary>
		/// Designates the method of how the task will determine which assemblies to test.
		/// </summary>
		private CsUnitTaskInputMode m_InputMode = CsUnitTaskInputMode.Assemblies;
		/// <summary>
		/// Designates the method of how the task will handle the output of test results.
		/// </summary>
		private CsUnitTaskOutputMode m_OutputMode = CsUnitTaskOutputMode.NotSpecified;
		/// <summary>
		/// Designates whether the csUnit utility has yielded test errors or failures.
		/// </summary>
		private bool m_TestFailure = false;
		/// <summary>
		/// Backing field for the assemblies that should be tested.  Should be left empty
		///  if Assembly or Recipe parameters are specified.
		/// </summary>
		private FileSet m_Assemblies = new FileSet();
		/// <summary>
		/// Backing field for the relative or absolute path to the single assembly that will
		///  be tested.  Should be left empty if Assemblies or Recipe parameters are specified.
		/// </summary>
		private string m_Assembly = String.Empty;
		/// <summary>
		/// Backing field for the relative or absolute path where the test results will be stored.
		///  Should remain empty to generate test results in a temporary file and automatically
		///  handle the report of test information.
		/// </summary>
		private string m_Output = String.Empty;
		/// <summary>
		/// Backing field for the relative or absolute path to the csUnitCmd.exe file.  This
		///  should remain empty to attempt to autodetect the location of the file.
		/// </summary>
		private string m_Program = String.Empty;
		/// <summary>
		/// Backing field for the relative or absolute path to the csUnit recipe file.  This
		///  should remain defaulted to string.Empty to leverage the Assemblies or Assembly properties.
		///  If Recipe is specified, it is the only value that will be considered, all else
		///  will be ignored.
		/// </summary>
		private string m_Recipe = String.Empty;

		/// <summary>
		/// Validates the element specifying a collection of assemblies to be tested,
		///  if present.
		/// </summary>
		void ValidateAssembliesElement()
		{
			// Includes.Count rather than FileNames.Count decides whether the element was given, so
			// a pattern that matches nothing is reported as an error instead of being treated as
			// absent.
			if (Assemblies.Includes.Count != 0)
			{
				if (Assemblies.FileNames.Count == 0)
				{
					throw new FileNotFoundException("The assemblies element was provided but matched no filenames.", "(multiple)");
				}
				// Each of the three input sources makes the same mutual-exclusion check, so the
				// first one present in call order reports the conflict.
				if (Assembly != String.Empty || Recipe != String.Empty)
				{
					throw new ArgumentException("The assemblies element cannot be used with the assembly attribute or the recipe attribute.", "assemblies");
				}

				// Redundant with the field default, but keeps the mode explicit when this source
				// is chosen.
				m_InputMode = CsUnitTaskInputMode.Assemblies;
			}
		}
		/// <summary>
		/// Validates the attribute specifying a single assembly to be tested, if present.
		/// </summary>
		void ValidateAssemblyAttribute()
		{
			if (Assembly != String.Empty)
			{
				// A relative path is checked against the project base directory, as the recipe
				// later resolves it.
				bool exists = File.Exists(ResolveToFullyQualifiedPath(Assembly));
				if (exists == false)
				{
					throw new FileNotFoundException("The assembly specified on the assembly attribute does not exist.", Assembly);
				}
				if (Assemblies.Includes.Count > 0 || Recipe != String.Empty)
				{
					throw new ArgumentException("The assembly attribute cannot be used with the assemblies element or the recipe attribute.", "assembly");
				}

				m_InputMode = CsUnitTaskInputMode.Assembly;
			}
		}
		/// <summary>
		/// Validates the attribute specifying where the task should store its test results.
		/// </summary>
		void ValidateOutputAttribute()
		{
			if (Output != String.Empty)
			{
				m_OutputMode = CsUnitTaskOutputMode.Specified;
			}
		}
		/// <summary>
		/// Validates the attribute specifying the location of the csUnitCmd.exe file.
		/// </summary>
		void ValidateProgramAttribute()
		{
			if (Program != String.Empty)
			{
				bool exists = File.Exists(Program);
				if (exists == false)
				{
					throw new FileNotFoundException("The program specified on the program attribute does not exist.", Program);
				}
			}
		}
		/// <summary>
		/// Validates the attribute specifying the location of the recipe file.
		/// </summary>
		void ValidateRecipeAttribute()
		{
			if (Recipe != String.Empty)
			{
				bool exists = File.Exists(ResolveToFullyQualifiedPath(Recipe));
				if (exists == false)
				{
					throw new FileNotFoundException("The recipe specified on the recipe attribute does not exist.", Recipe);
				}
				if (Assemblies.Includes.Count > 0 || Assembly != String.Empty)
				{
					throw new ArgumentException("The recipe attribute cannot be used with the assemblies element or the assembly attribute.", "recipe");
				}

				m_InputMode = CsUnitTaskInputMode.Recipe;
			}
		}
		/// <summary>
		/// Performs various inline validation of all task inputs.
		/// </summary>
		void ValidateInputsIndividually()
		{
			// The order matters only for which exception is reported first when several inputs are
			// wrong; each method sets the input mode only for its own source.
			ValidateAssembliesElement();
			ValidateAssemblyAttribute();
			ValidateOutputAttribute();
			ValidateProgramAttribute();
			ValidateRecipeAttribute();
		}
		/// <summary>
		/// Performs validation of all task inputs that need to be grouped together.
		/// </summary>
		/// <exception cref="ArgumentException">Thrown if none of the assemblies (element), assembly (attribute)
		///  or recipe (attribute) properties are specified.</exception>
		void ValidateInputsTogether()
		{
			// Runs after the individual checks, which accept an all-empty input; this is the
			// single place that rejects having none of the three sources.
			if (Assemblies.Includes.Count == 0 &&
				Assembly == String.Empty &&
				Recipe == String.Empty)
			{
				throw new ArgumentException("One of assemblies element, assembly attribute or recipe attribute must be specified.", "assemblies/assembly/recipe");
			}
		}
		/// <summary>
		/// Performs more granular task validation than occurs during ExecuteTask
		///  initialization.
		/// </summary>
		/// <returns>True if no validation exceptions were thrown.</returns>
		bool ValidateInputs()
		{
			ValidateInputsIndividually();
			ValidateInputsTogether();

			return true;
		}
		/// <summary>
		/// Fills in an output attribute value if it was not specified.
		/// </summary>
		void PopulateOutputAttributeIfMissing()
		{
			// An empty output makes the results go to a fresh temporary file;
			// ValidateOutputAttribute has already recorded that the output was not specified, so
			// cleanup deletes it.
			if (Output == String.Empty)
			{
				//  NOTE: Apparently the XML load method on an XmlDocument can support long filenames,
				//   which we can leverage to our benefit, by circumventing the 8.3 filename
				//   on the Windows file-system.
				Output = Path.GetTempFileName();
			}
		}
		/// <summary>
		/// Attempts to figure out where the csUnitCmd.exe program is, by default.
		/// </summary>
		/// <returns>A string version of the absolute path to the csUnitCmd.exe instance.</returns>
		/// <exception cref="FileNotFoundException">Thrown when csUnitCmd.exe could not
		///  be found.</exception>
		string DetermineProgramToUse()
		{
			string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			// Autodetection looks only at this one fixed install location under Program Files; any
			// other installation needs the program attribute.
			string path = String.Format(@"{0}\csunit.org\csUnit 1.9.4\csUnitCmd.exe", programFiles);

			bool exists = File.Exists(path);
			if (exists == false)
			{
				throw new FileNotFoundException("Could not automatically determine which program to use.", path);
			}

			return path;
		}
		/// <summary>
		/// Fills in the program attribute if it was not specified.
		/// </summary>
		void PopulateProgramAttributeIfMissing()
		{
			if (Program == String.Empty)
			{
				Program = DetermineProgramToUse();
			}
		}
		/// <summary>
		/// Fills in missing information required to execute the task.
		/// </summary>
		void PopulateMissingInputs()
		{
			PopulateOutputAttributeIfMissing();
			PopulateProgramAttributeIfMissing();
		}
		/// <summary>
		/// Generates a temporary recipe file based on string-based paths of assemblies
		///  one wishes to test.
		/// </summary>
		/// <param name="assemblies">The collection of string-based paths of assemblies.</param>
		void BuildTemporaryRecipeFile(string[] assemblies)
		{
			// Overwrites the Recipe property with the temporary path, which the header log, the
			// command line and the cleanup step all read afterwards.
			Recipe = Path.GetTempFileName();
			using (FileStream stream = new FileStream(Recipe, FileMode.Create))
			{
				// The XML is written in the system's default ANSI code page rather than UTF-8, so
				// paths outside that code page may not survive.
				XmlTextWriter xtw = new XmlTextWriter(stream, System.Text.Encoding.Default);
				xtw.Formatting = Formatting.Indented;
				xtw.IndentChar = '\t';
				xtw.Indentation = 1;

				xtw.WriteStartDocument();
				xtw.WriteStartElement("Recipe");
				foreach (string shortPath in assemblies)
				{
					// Relative paths are made absolute against the project base directory, so the
					// recipe does not depend on the runner's working directory.
					string fullPath = ResolveToFullyQualifiedPath(shortPath);
					xtw.WriteStartElement("Assembly");
					xtw.WriteAttributeString("Path", fullPath);
					xtw.WriteEndElement();
				}
				xtw.WriteEndElement();
				xtw.WriteEndDocument();
				xtw.Flush();
			}
		}
		/// <summary>
		/// Generates a temporary recipe file based on a set of assemblies one wishes
		///  to test.
		/// </summary>
		/// <param name="fileSet">A NAnt.Core.Types.FileSet containing the assemblies
		///  one wishes to test.</param>
		void BuildTemporaryRecipeFile(FileSet fileSet)
		{
			System.Collections.ICollection fileNames = fileSet.FileNames;
			string[] assemblyPathCollection = new string[fileNames.Count];
			fileNames.CopyTo(assemblyPathCollection, 0);

			BuildTemporaryRecipeFile(assemblyPathCollection);
		}
		/// <summary>
		/// Generates a temporary recipe file based on a string-based path to a specific
		///  assembly one wishes to test.
		/// </summary>
		/// <param name="assembly">The string-based path to the assembly one wishes
		///  to test.</param>
		void BuildTemporaryRecipeFile(string assembly)
		{
			string[] assemblyPathCollection = new string[] { assembly };
			BuildTemporaryRecipeFile(assemblyPathCollection);
		}
		/// <summary>
		/// Changes non-recipe based inputs into recipe-based ones.  This allows the csUnit
		///  utility to consume a single source rather than many at times.
		/// </summary>
		void ConvertInputsToRecipeIfNecessary()
		{
			// Recipe mode is not listed, so a caller's recipe file is passed to the runner
			// unchanged.
			switch (m_InputMode)
			{
				case CsUnitTaskInputMode.Assemblies:
					BuildTemporaryRecipeFile(Assemblies);
					break;
				case CsUnitTaskInputMode.Assembly:
					BuildTemporaryRecipeFile(Assembly);
					break;
			}
		}
		/// <summary>
		/// Resolves a relative path to an absolute path.
		/// </summary>
		/// <param name="path">The string-based path that is to be resolved.</param>
		/// <returns>A string version of the fully resolved path.</returns>
		string ResolveToFullyQualifiedPath(string path)
		{
			string result = null;
			bool isQualified = Path.IsPathRooted(path);

			if (isQualified == true)
			{
				result = path;
			}
			else
			{
				// Path.Combine returns path unchanged when it is rooted, which the branch above
				// already handles; empty input yields the base directory itself.
				result = Path.Combine(Project.BaseDirectory, path);
			}

			return result;
		}
		/// <summary>
		/// Generates the command-line arguments to provide to the csUnitCmd.exe instance.
		/// </summary>
		/// <returns>A string of command-line arguments to execute csUnitCmd with.</returns>
		string GenerateCommandLineArguments()
		{
			string fullyQualifiedRecipe = ResolveToFullyQualifiedPath(Recipe);
			string fullyQualifiedOutput = ResolveToFullyQualifiedPath(Output);
			// Both paths are quoted so that spaces in temporary or project directories do not
			// split the arguments.
			string args = String.Format("/recipe:\"{0}\" /xml:\"{1}\"", fullyQualifiedRecipe, fullyQualifiedOutput);

			return args;
		}
		/// <summary>
		/// Runs the csUnitCmd.exe with the standard command-line arguments it expects.
		/// </summary>
		void RunCsUnitCommandLineUtility()
		{
			string args = GenerateCommandLineArguments();
			using Process process = new Process();
			process.StartInfo.FileName = Program;
			process.StartInfo.Arguments = args;
			// No exit code is checked; success is judged only from the results XML loaded
			// afterwards.
			process.StartInfo.WorkingDirectory = Project.BaseDirectory;
			process.Start();
			// Blocks until the runner exits so the output file is complete before it is read.
			process.WaitForExit();
		}
		/// <summary>
		/// Writes summary output information about the state of testing to the NAnt
		///  log for this task.
		/// </summary>
		/// <param name="resultsDocument">The XML document summarizing the output of
		///  test execution.</param>
		void WriteTaskSummaryOutputToLog(XmlDocument resultsDocument)
		{
			XmlNode root = resultsDocument.DocumentElement;

			{	//  NOTE: Ugly, but a nice segregation of code.
				// Every summary attribute is read with .Value, so a missing attribute throws
				// NullReferenceException instead of being logged as blank.
				string total = root.Attributes["total"].Value;
				Log(Level.Info, "\t\tTotal:       {0}", total);
			}

			//  NOTE: I don't like the necessity of this string temporary, but ultimately
			//   it is required to look prettier on the logging output.
			string passed = root.Attributes["passed"].Value;
			Log(Level.Info, "\t\tPassed:      {0}", passed);

			string failures = root.Attributes["failures"].Value;
			Log(Level.Info, "\t\tFailures:    {0}", failures);

			string errors = root.Attributes["errors"].Value;
			Log(Level.Info, "\t\tErrors:      {0}", errors);

			string skipped = root.Attributes["skipped"].Value;
			Log(Level.Info, "\t\tSkipped:     {0}", skipped);

			Log(Level.Info, "");

			string duration = root.Attributes["duration"].Value;
			Log(Level.Info, "\t\tDuration:    {0}", duration);

			Log(Level.Info, "");

			// Counts are compared as strings, so only the exact text "0" counts as zero; "00" or
			// surrounding whitespace would mark the run as failed.
			if (failures != "0" || errors != "0")
			{
				m_TestFailure = true;
			}
		}
		/// <summary>
		/// Writes output information about a specific unit test to the NAnt log.
		/// </summary>
		/// <param name="testNode">The XML node containing information about a
		///  specific test method.</param>
		void WriteTestSummaryOutputToLog(XmlNode testNode)
		{
			string name = testNode.Attributes["name"].Value;
			Log(Level.Info, "\t\t\tTest: {0}", name);

			Log(Level.Info, "");

			string result = testNode.Attributes["test-result"].Value;
			Log(Level.Info, "\t\t\t\tResult:       {0}", result);
			// Any result other than exactly "passed", including skipped tests, requires a reason
			// attribute, or the read throws.
			if (result != "passed")
			{
				string reason = testNode.Attributes["reason"].Value;
				Log(Level.Info, "\t\t\t\tReason:       {0}", reason);
			}

			Log(Level.Info, "");
		}
		/// <summary>
		/// Writes output information about the unit testing of a specific assembly
		///  to the NAnt log.
		/// </summary>
		/// <param name="assemblyNode">The XML node containing information about
		///  a specific assembly.</param>
		void WriteAssemblySummaryOutputToLog(XmlNode assemblyNode)
		{
			string name = assemblyNode.Attributes["name"].Value;
			Log(Level.Info, "\t\tAssembly: {0}", name);

			Log(Level.Info, "");

			string total = assemblyNode.Attributes["total"].Value;
			Log(Level.Info, "\t\t\tTotal:       {0}", total);

			string passed = assemblyNode.Attributes["passed"].Value;
			Log(Level.Info, "\t\t\tPassed:      {0}", passed);

			string failures = assemblyNode.Attributes["failures"].Value;
			Log(Level.Info, "\t\t\tFailures:    {0}", failures);

			string errors = assemblyNode.Attributes["errors"].Value;
			Log(Level.Info, "\t\t\tErrors:      {0}", errors);

			string skipped = assemblyNode.Attributes["skipped"].Value;
			Log(Level.Info, "\t\t\tSkipped:     {0}", skipped);

			Log(Level.Info, "");

			string duration = assemblyNode.Attributes["duration"].Value;
			Log(Level.Info, "\t\t\tDuration:    {0}", duration);

			Log(Level.Info, "");

			// Only direct test children of each assembly node are reported; nested elements are
			// not visited.
			XmlNodeList childNodes = assemblyNode.SelectNodes("test");

			foreach (XmlNode childNode in childNodes)
			{
				WriteTestSummaryOutputToLog(childNode);
			}
		}
		/// <summary>
		/// Writes assembly summary information on assembly based tests to the NAnt log.
		/// </summary>
		/// <param name="resultsDocument">The XML document of unit testing results.</param>
		void WriteAssemblySummariesOutputToLog(XmlDocument resultsDocument)
		{
			// Absolute path: assembly elements are expected directly under a test-results root.
			XmlNodeList descendants = resultsDocument.SelectNodes("/test-results/assembly");

			foreach (XmlNode descendant in descendants)
			{
				WriteAssemblySummaryOutputToLog(descendant);
			}
		}
		/// <summary>
		/// Writes the unit testing results to the NAnt log.
		/// </summary>
		void WriteTestResultsToLog()
		{
			XmlDocument results = new XmlDocument();
			// With no resolver, external DTDs or entities referenced by the results file are not
			// fetched.
			results.XmlResolver = null;
			// Throws if the runner did not write valid XML, for example if it crashed; the finally
			// block still deletes the temporary files.
			results.Load(ResolveToFullyQualifiedPath(Output));

			WriteTaskSummaryOutputToLog(results);
			WriteAssemblySummariesOutputToLog(results);
		}
		/// <summary>
		/// Removes unnecessary temporary files that had been used for the duration of the
		///  unit tests.
		/// </summary>
		void CleanUpTemporaryInputFilesIfNecessary()
		{
			// Only these two modes replace Recipe with a generated temporary file; in Recipe mode
			// the file belongs to the caller and is left in place.  Recipe is still empty when the
			// program could not be found, which happens before the temporary recipe is written.
			if ((m_InputMode == CsUnitTaskInputMode.Assemblies ||
				m_InputMode == CsUnitTaskInputMode.Assembly) && Recipe != String.Empty)
			{
				File.Delete(Recipe);
			}
		}
		/// <summary>
		/// Removes unnecessary temporary files that had been used for the duration of the
		///  unit tests.
		/// </summary>
		void CleanUpTemporaryOutputFilesIfNecessary()
		{
			// Output was filled with a temporary file only when it started empty, so only then is
			// it deleted; a caller-supplied output file is kept.
			if (m_OutputMode == CsUnitTaskOutputMode.NotSpecified)
			{
				File.Delete(Output);
			}
		}
		/// <summary>
		/// Removes all unnecessary temporary files that had been used for the duration
		///  of the unit tests.
		/// </summary>
		void CleanUpTemporaryFiles()
		{
			CleanUpTemporaryInputFilesIfNecessary();
			CleanUpTemporaryOutputFilesIfNecessary();
		}
		/// <summary>
		/// Writes the header for the summary information in the NAnt log.
		/// </summary>
		void WriteHeaderInformationToLog()
		{
			Log(Level.Info, "{0} Recipe File: {1}", LogPrefix, Recipe);
			Log(Level.Info, "{0} Output File: {1}", LogPrefix, Output);
		}
		/// <summary>
		/// Writes the footer for the summary information in the NAnt log.
		/// </summary>
		void WriteFooterInformationToLog()
		{
			Log(Level.Info, "{0} Test Result: {1}", LogPrefix, m_TestFailure ? "Failed" : "Passed");
		}
		/// <summary>
		/// Executes the task in NAnt.  This is the main portion of the Task, aggregating
		///  all other methods together into one cohesive unit test execution and reporting
		///  system.
		/// </summary>
		/// <exception cref="BuildException">Thrown if there are any test failures.</exception>
		protected override void ExecuteTask()
		{
			bool performCleanUp = false;
			try
			{
				// ValidateInputs either throws or returns true, so cleanup runs only once
				// validation has passed; a validation error leaves the temp paths unset and skips
				// deleting anything.
				performCleanUp = ValidateInputs();
				PopulateMissingInputs();
				// Must follow PopulateMissingInputs and ValidateInputs: the input mode chosen
				// during validation decides whether a temporary recipe is built, and only
				// Assemblies and Assembly modes build one.
				ConvertInputsToRecipeIfNecessary();
				WriteHeaderInformationToLog();
				RunCsUnitCommandLineUtility();
				WriteTestResultsToLog();
				WriteFooterInformationToLog();

				// m_TestFailure is set only while the results are written to the log, so the build
				// fails only after the totals and per-test details have been logged.
				if (m_TestFailure)
				{
					throw new BuildException("Tests failed.");
				}
			}
			//  NOTE: Since this task makes use of heavy validation
			//   and potential temporary files, this final block exists.
			//  NOTE: If validation fails (typically due to user error),
			//   we don't want to have everything fail severely because
			//   of our cleanup mechanisms.
			finally
			{
				if (performCleanUp)
				{
					// Cleanup also runs when the tests fail or the process or results load throws,
					// so temporary recipe and output files are removed on every path after
					// validation.
					CleanUpTemporaryFiles();	
				}
			}
		}

		/// <summary>
		/// An collection of assemblies to test.  This should be left empty if
		///  Assembly or Recipe attributes are set.
		/// </summary>
		[BuildElement("assemblies")]
		public FileSet Assemblies {
			set { m_Assemblies = value; }
			get { return m_Assemblies; }
		}
		/// <summary>
		/// Relative or absolute path to the assembly that will be tested.
		///  This should be left defaulted (string.Empty) to use Assemblies or
		///  Recipe.
		/// </summary>
		[TaskAttribute("assembly")]
		public string Assembly {
			set { m_Assembly = value; }
			get { return m_Assembly; }
		}
		/// <summary>
		/// Relative or absolute path to where the unit test results should reside.
		///  This may also point directly to a file-system based temporary.
		/// </summary>
		[TaskAttribute("output")]
		public string Output {
			set { m_Output = value; }
			get { return m_Output; }
		}
		/// <summary>
		/// Relative or absolute path to the csUnitCmd.exe instance.  This value does not
		///  need to be explicitly set, so long as the task can determine its location
		///  by default.
		/// </summary>
		[TaskAttribute("program")]
		public string Program {
			set { m_Program = value; }
			get { return m_Program; }
		}
		/// <summary>
		/// Relative or absolute path to a csUnit recipe file.  This value should remain
		///  empty to use the Assembly or Assemblies properties.
		/// </summary>
		[TaskAttribute("recipe")]
		public string Recipe {
			set { m_Recipe = value; }
			get { return m_Recipe; }
		}
	}

	/// <summary>
	/// An enumeration that designates the methods of how one may provide input to csUnit
	///  via the NAnt task.
	/// </summary>
	public enum CsUnitTaskInputMode
	{
		/// <remarks>
		/// Since this is the default value, we must give special consideration to it,
		///  such that even uninitialized values do not cause the task to fail out.
		/// </remarks>
		Assemblies,
		Assembly,
		Recipe
	}
	/// <summary>
	/// An enumeration that designates the methods of how one may handle the output
	///  from csUnit.
	/// </summary>
	public enum CsUnitTaskOutputMode
	{
		Specified,
		NotSpecified
	}
}
