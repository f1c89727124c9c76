/*
 * Write prefixes each message with an HH:mm:ss time, appends it to the shared raw string under a
 * lock, and echoes it to the console.
 */
using System;

namespace dorlenex.Services
{
	public class LogService
	{
		public static string raw = "";
		private static readonly object rawLock = new object();

		public static void Write(string message)
		{
			string msg = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
			lock (rawLock) raw += msg + "\n";
			Console.WriteLine(msg);
		}

		public static string Read()
		{
			return raw;
		}
	}
}
