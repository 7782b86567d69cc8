/*
 * Formats each entry as level, bracketed category name and message, then adds any arguments and
 * the exception's type and message, writing one line to standard error; the public methods only
 * pick the level and the parts.
 */
using System;

namespace Dratavo.Logging
{
	/// <summary>
	/// Writes the log entries of one category to standard error, one line each.
	/// </summary>
	public class LogCategory
	{
		private readonly string _name;

		public LogCategory(string name)
		{
			_name = name;
		}

		public void Info(string message, object logEntryArgs = null)
		{
			Write("INFO", null, message, logEntryArgs);
		}

		public void Warn(string message)
		{
			Write("WARN", null, message, null);
		}

		public void Warn(Exception ex, string message)
		{
			Write("WARN", ex, message, null);
		}

		public void Error(Exception ex, string message, object logEntryArgs = null)
		{
			Write("ERROR", ex, message, logEntryArgs);
		}

		private void Write(string level, Exception ex, string message, object logEntryArgs)
		{
			string line = level + " [" + _name + "] " + message;
			if (logEntryArgs != null)
				line += " " + logEntryArgs;
			if (ex != null)
				line += " (" + ex.GetType().Name + ": " + ex.Message + ")";
			// Newlines are replaced so multi-line text still gives one line per entry.
			Console.Error.WriteLine(line.Replace(Environment.NewLine, " "));
		}
	}
}
