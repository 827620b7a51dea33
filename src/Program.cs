/*
 * Checks the argument count, hands the arguments to Worker.Generate and turns the outcome into an
 * exit code: 2 for bad usage, 1 for any exception, 0 on success.
 */
using System;

namespace PowerGenerator
{
	/// <summary>Command line start of the generator</summary>
	public static class Program
	{
		private const string DifferencesOnlyOption = "--differences-only";

		public static int Main(string[] args)
		{
			// Accepts exactly six arguments, or seven only when the seventh is the
			// differences-only option.
			if (args.Length != 6 && (args.Length != 7 || args[6] != DifferencesOnlyOption))
			{
				Console.Error.WriteLine("Usage: PowerGenerator <excel-file> <sheet> <output-dir> <addon-name> <description> <namespace> [" + DifferencesOnlyOption + "]");
				return 2;
			}

			try
			{
				// The flag is passed third, ahead of the output directory.
				Worker.Generate(args[0], args[1], args.Length == 7, args[2], args[3], args[4], args[5]);
			}
			catch (Exception ex)
			{
				// Appends at most one level of inner exception message.
				Console.Error.WriteLine(ex.InnerException == null ? ex.Message : ex.Message + ": " + ex.InnerException.Message);
				return 1;
			}

			Console.WriteLine("Add-on source written to " + args[2]);
			return 0;
		}
	}
}
