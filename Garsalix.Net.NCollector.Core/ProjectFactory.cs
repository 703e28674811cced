/*
 * Turns command-line arguments into a loaded project. The arguments are parsed, a single -load
 * option is the only one accepted, and its value is passed to ProjectSchema.Load. Any rejected
 * input prints a console message and returns null.
 */
using System;
using System.Collections.Generic;
using Garsalix.Utils;
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core
{
	/// <summary>
	///  This class provides helper methods for extracting project information to a WebRipper instance.
	/// </summary>
	public static class ProjectFactory
	{
		#region Command Line Arguments

		public static ProjectSchema InitializeWebRipperProjectFromCommandLineArguments(string[] args)
		{
			string projectFilename = null;
			IList<CommandLineArgument> allArgs = CommandLineArgument.ParseCommandLineArguments(args);
			foreach (CommandLineArgument argument in allArgs)
			{
				if (argument.Key.Equals("load", StringComparison.OrdinalIgnoreCase))
				{
					projectFilename = argument.Value;

					// This is checked inside the loop, so -load passes only when it is alone; a
					// second argument in any order returns null, either here or as an unknown
					// option.
					if (allArgs.Count > 1)
					{
						System.Console.WriteLine("Option -load cannot be used in combination with any other options");
						return null;
					}
				}
				else
				{
					System.Console.WriteLine("Error: Unknown option {0}\nFor help, please use ncconsole.exe /?", argument.Key);
					return null;
				}
			}

			// This is reached with a null or empty name when no -load argument was seen or its
			// value was empty.
			if (!string.IsNullOrEmpty(projectFilename))
			{
				return ProjectSchema.Load(projectFilename);
			}

			System.Console.WriteLine("Error: Please specify the -load paramter to load a project");
			return null;
		}
		#endregion
	}
}
