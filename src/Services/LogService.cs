using System;

namespace dorlenex.Services
{
	public class LogService
	{
		public static string raw = "";

		public static void Write(string message)
		{
			string msg = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
			raw += msg + "\n";
			Console.WriteLine(msg);
		}

		public static string Read()
		{
			return raw;
		}
	}
}
