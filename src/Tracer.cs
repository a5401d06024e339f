/*
 * Writes tagged log lines to Android logcat and appends them to a log file whose size is kept
 * bounded. The static constructor chooses the file path once through InitLogPath, preferring
 * external storage when it is mounted and writable. SetLogLevel sets the threshold that WriteLine
 * checks and the IsVerbose flag that callers test before building verbose messages. DumpException
 * formats an exception with its inner exceptions and sends it through WriteLine at Error level.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Android.OS;
using Android.Runtime;

namespace BelvoVik.Tac.TacMobile
{
	static class Tracer
    {
		public const string LogTag = "TacMobile";
		public static string LogFilePath {get {return _logFilePath;}}
		public static bool IsVerbose {get {return _verboseFlag;}}
		const int MaxLogSize = 1024 * 1024 * 4; // 4MB
		static bool _verboseFlag;
		static TraceLevel _currentTraceLevel = TraceLevel.Info;
		/// <summary>
		/// Serialises file appends and trimming across threads.
		/// </summary>
		static readonly object SynchRoot = new object();
		static string _logFilePath;

		static Tracer()
        {
			InitLogPath();
		}

		public static void InitLogPath ()
		{
			// Default to app-internal storage; switch to external storage when it is mounted and writable.
			_logFilePath = System.IO.Path.Combine (System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal),  "log/TacMobileLog.txt");

			try
			{
				// The internal directory is created first so the internal path stays usable if the
				// external check fails; an exception here also skips the external attempt.
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_logFilePath));

				string storageState = Android.OS.Environment.ExternalStorageState;
				Java.IO.File storageDirectory = Android.OS.Environment.ExternalStorageDirectory;

				if (storageDirectory != null && StringComparer.OrdinalIgnoreCase.Equals(storageState, "mounted"))
				{
					string logDirectory = storageDirectory.AbsolutePath.TrimEnd('/') + "/data/com.belvovik.tacmobile/log/";

					if (!Directory.Exists(logDirectory))
						Directory.CreateDirectory(logDirectory);

					string externalLogFilePath = System.IO.Path.Combine(logDirectory, "TacMobileLog.txt");
					// Appending a line break tests that the external file can be written; if it
					// throws, _logFilePath keeps the internal path.
					File.AppendAllText(externalLogFilePath, "\r\n");
					_logFilePath = externalLogFilePath;
				}
			}
			catch
			{}
		}

		static void PrepareLogFile()
		{
		}

		public static void ClearLogFile()
		{
			try
			{
				// Deleting and rewriting leaves an empty file at the same path; failures are only
				// printed to the console.
				File.Delete(_logFilePath);
				File.WriteAllText(_logFilePath, "");
				PrepareLogFile();
			}
			catch (Exception exception)
			{
				try
				{
					System.Console.WriteLine("Tracer.ClearLogFile(). Error: " + exception);
				}
				catch
				{}
			}
		}

		public static void SetLogLevel(TraceLevel newLevel)
		{
			_currentTraceLevel = newLevel;
			// IsVerbose is true only for Verbose, so callers skip building verbose messages at
			// other levels.
			_verboseFlag = (newLevel == TraceLevel.Verbose);
		}

		public static void WriteLine(string message, TraceLevel category)
		{
			// Only messages whose category compares at or below the current level are logged.
			if (category <= _currentTraceLevel)
			{
				// The thread hash code lets lines from different threads be told apart.
				string msg = category.ToString("G") + ": " + DateTime.Now.ToString("M/d/yyyy HH:mm:ss.fffffff") + "; (" + Thread.CurrentThread.GetHashCode() + ") " + message;

				switch (category)
				{
					case TraceLevel.Error:
						Android.Util.Log.Error(LogTag, msg);
						break;

					case TraceLevel.Info:
						Android.Util.Log.Info(LogTag, msg);
						break;

					// Off writes nothing, not even to the file.
					case TraceLevel.Off:
						return;

					case TraceLevel.Verbose:
						Android.Util.Log.Verbose(LogTag, msg);
						break;

					case TraceLevel.Warning:
						Android.Util.Log.Warn(LogTag, msg);
						break;
				}

				long length = -1;

				lock (SynchRoot)
				{
					try
					{
						using (FileStream fileStream = new FileStream(_logFilePath, FileMode.Append))
						{
							// The length is taken before this line is written, so trimming happens
							// on the first write after the size passes MaxLogSize.
							length = fileStream.Length;

							using (StreamWriter logStream = new StreamWriter(fileStream))
							{
								logStream.WriteLine(msg);
							}
						}
					}
					catch{}

					try
					{
						// Trim example: once the recorded length exceeds 4,194,304 bytes, the last
						// 2,097,152 bytes are copied to memory, the file is cut to that length and
						// overwritten from the start, leaving only the newest half.
						if (length > MaxLogSize)
						{
							// First save the data that we have to keep.
							using (MemoryStream msKeep = new MemoryStream())
							{
								using (FileStream fileStream = new FileStream(_logFilePath, FileMode.Open, FileAccess.ReadWrite))
								{
									// Keep the last half.
									int keepLength = MaxLogSize / 2;
									fileStream.Seek(-keepLength, SeekOrigin.End);
									fileStream.CopyTo(msKeep);

									fileStream.SetLength(keepLength);
									fileStream.Position = 0;
									msKeep.Position = 0;

									msKeep.CopyTo(fileStream);
								}
							}
						}

						return;
					}
					catch{}
				}
			}
		}

		public static void DumpException(System.Exception exception)
		{
			DumpException(null, exception);
		}

		public static void DumpException(string message, System.Exception exception)
		{
			// A null exception logs nothing.
			if (exception != null)
			{
				StringBuilder builder = new StringBuilder();

				if (!string.IsNullOrEmpty(message))
					builder.AppendLine("Message: " + message);

				builder.AppendFormat("Dump of exception type '{0}'\r\n", exception.GetType().FullName);

				// Java exceptions report their message and stack trace through the Java wrapper's
				// properties.
				var androidException = exception as Java.Lang.Exception;

				if (androidException != null)
				{
					builder.AppendFormat("Exception Message: {0}\r\n", androidException.Message);
					builder.AppendFormat("Stack trace: {0}\r\n", androidException.StackTrace);
				}
				else
				{
					builder.AppendFormat("Exception Message: {0}\r\n", exception.Message);
					builder.AppendFormat("Stack trace: {0}\r\n", exception.StackTrace);
				}

				// Each nested inner exception is appended in full, outermost first.
				for (Exception innerException = exception.InnerException; innerException != null; innerException = innerException.InnerException)
				{
					builder.AppendFormat("Inner exception: {0}\r\n", innerException);
				}

				Tracer.WriteLine(builder.ToString(), TraceLevel.Error);
			}
		}
    }
}
