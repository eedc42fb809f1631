// devenv: a plain stand-in for Visual Studio 2005 (devenv.exe), the host that loads the Quick Open add-in.
// It is not Visual Studio. It loads the *.AddIn files beside it, reads a solution from a folder, runs one
// command as Visual Studio's Command Window would, and answers only the automation members that the add-in calls.
// Usage: devenv.exe SOLUTION_FOLDER /Command COMMAND_NAME
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Castle.DynamicProxy;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace DevEnv
{
	/// <summary>Answers the calls on a proxy of an automation interface by member name; a member without an answer throws.</summary>
	public class Members : Dictionary<string, Func<object[], object>>, IInterceptor
	{
		private static readonly ProxyGenerator generator = new ProxyGenerator();

		public T As<T>()
		{
			return (T)generator.CreateInterfaceProxyWithoutTarget(typeof(T), this);
		}

		public void Intercept(IInvocation invocation)
		{
			Func<object[], object> answer;
			if (!this.TryGetValue(invocation.Method.Name, out answer))
				throw new NotImplementedException("The stand-in host does not answer " + invocation.Method.DeclaringType.Name + "." + invocation.Method.Name);

			invocation.ReturnValue = answer(invocation.Arguments);
		}
	}

	public static class Host
	{
		private static readonly Dictionary<string, string> projectKinds = new Dictionary<string, string>
		{
			{ ".csproj", "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" },
			{ ".vbproj", "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" },
		};

		[STAThread]
		public static int Main(string[] args)
		{
			Dictionary<string, AddIn> commands = new Dictionary<string, AddIn>();
			DTE2 dte = Open(args[0], commands);
			foreach (string addInFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.AddIn"))
				Load(addInFile, dte);

			int command = Array.IndexOf(args, "/Command") + 1;
			return (command == 0 || Run(commands, args[command])) ? 0 : 1;
		}

		/// <summary>The DTE2 of the solution read from a folder; AddNamedCommand2 records ProgID + "." + name against its add-in in commands.</summary>
		public static DTE2 Open(string solutionFolder, IDictionary<string, AddIn> commands)
		{
			List<object> projects = new List<object>();
			foreach (string folder in Entries(solutionFolder, false))
				projects.Add(ReadProject(folder));

			Solution solution = new Members { { "get_Projects", a => Collection<Projects>(projects) } }.As<Solution>();
			// AddNamedCommand2 here ignores every argument but the add-in and the name and returns
			// null, unlike Visual Studio, which returns the new Command.
			Commands2 commands2 = new Members
			{
				{ "AddNamedCommand2", a => { commands[((AddIn)a[0]).ProgID + "." + a[1]] = (AddIn)a[0]; return null; } },
			}.As<Commands2>();
			return new Members { { "get_Solution", a => solution }, { "get_Commands", a => commands2 } }.As<DTE2>();
		}

		/// <summary>Loads the add-in that an .AddIn file names and connects it as Visual Studio does at its first start.</summary>
		public static AddIn Load(string addInFile, DTE2 dte)
		{
			XmlDocument description = new XmlDocument();
			description.Load(addInFile);
			string assembly = description.GetElementsByTagName("Assembly")[0].InnerText;
			string fullClassName = description.GetElementsByTagName("FullClassName")[0].InnerText;

			object instance = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(addInFile), assembly)).CreateInstance(fullClassName);
			AddIn addIn = new Members { { "get_ProgID", a => fullClassName }, { "get_Object", a => instance } }.As<AddIn>();
			Array custom = new object[0];
			((IDTExtensibility2)instance).OnConnection(dte, ext_ConnectMode.ext_cm_UISetup, addIn, ref custom);
			((IDTExtensibility2)instance).OnStartupComplete(ref custom);
			return addIn;
		}

		/// <summary>Runs a recorded command as Visual Studio does: QueryStatus, then Exec when it is enabled.</summary>
		public static bool Run(IDictionary<string, AddIn> commands, string name)
		{
			AddIn addIn;
			vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
			object commandText = null;
			if (commands.TryGetValue(name, out addIn))
				((IDTCommandTarget)addIn.Object).QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref commandText);

			if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
			{
				Console.Error.WriteLine("Command \"" + name + "\" is not available.");
				return false;
			}

			object varIn = null, varOut = null;
			bool handled = false;
			((IDTCommandTarget)addIn.Object).Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
			return true;
		}

		/// <summary>A folder with a project file is a project; any other folder is a solution folder.</summary>
		private static Project ReadProject(string folder)
		{
			string kind = ProjectKinds.vsProjectKindSolutionFolder, projectFile = null;
			foreach (string file in Directory.GetFiles(folder))
				if (projectKinds.ContainsKey(Path.GetExtension(file)))
				{
					kind = projectKinds[Path.GetExtension(file)];
					projectFile = file;
				}

			ProjectItems items = ReadItems(folder, projectFile);
			return new Members { { "get_Name", a => Path.GetFileName(folder) }, { "get_Kind", a => kind }, { "get_ProjectItems", a => items } }.As<Project>();
		}

		/// <summary>A project's folders and files but its project file, or, without a project file, a solution folder's items, whose folders are its sub-projects.</summary>
		private static ProjectItems ReadItems(string folder, string projectFile)
		{
			List<object> items = new List<object>();
			foreach (string path in Entries(folder, true))
			{
				bool isFolder = Directory.Exists(path);
				if (projectFile == null)
					items.Add(Item(path, Constants.vsProjectItemKindSolutionItems, isFolder ? ReadProject(path) : null, null));
				else if (path != projectFile)
					items.Add(Item(path, isFolder ? Constants.vsProjectItemKindPhysicalFolder : Constants.vsProjectItemKindPhysicalFile, null,
						isFolder ? ReadItems(path, projectFile) : Collection<ProjectItems>(new List<object>())));
			}
			return Collection<ProjectItems>(items);
		}

		private static ProjectItem Item(string path, string kind, Project subProject, ProjectItems projectItems)
		{
			// Activate here only writes the file's full path to the console, and Open ignores its
			// view kind, unlike Visual Studio, which opens and shows the document window.
			Window window = new Members { { "Activate", a => { Console.WriteLine("Opened " + Path.GetFullPath(path)); return null; } } }.As<Window>();
			return new Members
			{
				{ "get_Name", a => Path.GetFileName(path) },
				{ "get_Kind", a => kind },
				{ "get_SubProject", a => subProject },
				{ "get_ProjectItems", a => projectItems },
				{ "Open", a => window },
			}.As<ProjectItem>();
		}

		private static T Collection<T>(List<object> items)
		{
			return new Members { { "GetEnumerator", a => items.GetEnumerator() } }.As<T>();
		}

		/// <summary>A folder's sub-folders, then, with files, its files, each in name order.</summary>
		private static List<string> Entries(string folder, bool files)
		{
			List<string> entries = new List<string>(Directory.GetDirectories(folder));
			entries.Sort(StringComparer.Ordinal);
			if (files)
			{
				string[] names = Directory.GetFiles(folder);
				Array.Sort(names, StringComparer.Ordinal);
				entries.AddRange(names);
			}
			return entries;
		}
	}
}
