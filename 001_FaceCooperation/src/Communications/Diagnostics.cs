/*
 * Sets up Serilog with a custom sink that appends each formatted event to a per-day text file
 * under a logs folder, and wraps it in static Log helpers. info, error and exError attach a SRC
 * property for that one call, which the template prints in the third bracket. diag has an empty
 * body, so diagnostic calls write nothing. openLog must run first, or the helpers' events go to
 * Serilog's default silent logger.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Formatting.Display;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;



namespace Communications
{
	public class SerilogSink : ILogEventSink, IDisposable
	{
		private readonly MessageTemplateTextFormatter formatProvider_;
		private StreamWriter fileHandle_ = null;
		string filename_ = "";

		public SerilogSink(MessageTemplateTextFormatter formatProvider)
		{
			formatProvider_ = formatProvider;
		}

		// Serilog calls Emit from every thread that logs, so one event is written at a time.
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Emit(LogEvent logEvent)
		{
			// The name uses the local date, so the first event after midnight closes the old file
			// and opens a new one. Append mode means a restart on the same day adds to the
			// existing file.
			string newFilename = "logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
			if (filename_ != newFilename)
			{
				if (!Directory.Exists("logs"))
					Directory.CreateDirectory("logs");
				if (fileHandle_ != null)
				{
					filename_ = "";
					fileHandle_.Close();
					fileHandle_ = null;
				}
				fileHandle_ = new System.IO.StreamWriter( newFilename, true);
				filename_ = newFilename;
			}

			formatProvider_.Format(logEvent, fileHandle_);
			// Flushed after every event so the file stays current even if the process ends without
			// Dispose.
			fileHandle_.Flush();
		}

		public void Dispose()
		{
			if (fileHandle_ != null)
			{
				filename_ = "";
				fileHandle_.Close();
				fileHandle_ = null;
			}
		}
	}

	public static class SerilogSinkExtensions
	{
		public static LoggerConfiguration SerilogSink(
			this LoggerSinkConfiguration loggerConfiguration,
			MessageTemplateTextFormatter formatProvider = null)
		{
			return loggerConfiguration.Sink(new SerilogSink(formatProvider));
		}
	}

	public class Log
	{
		/// <summary>
		/// Converts through UInt32 and prints eight hex digits; for example, 255 becomes
		/// 0x000000FF.
		/// </summary>
		public static string hexStr<T>(T in_val) { return "0x" + Convert.ToUInt32(in_val).ToString("X8"); }


		public static void diag(string message)
		{

		}
	
		public static void openLog()
		{
			var template = "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}][{Level:u4}][{SRC}]{Message}{Exception}{NewLine}";
			var formatProvider = new MessageTemplateTextFormatter(template, CultureInfo.InvariantCulture);
			Serilog.Log.Logger = new LoggerConfiguration()
			 
			  .MinimumLevel.Verbose()
			  .Enrich.FromLogContext()
			  .Enrich.WithExceptionDetails()
			  .WriteTo.SerilogSink(formatProvider)
			  .CreateLogger();
		}

		public static void closeLog()
		{
		}

		public static void info(string content, string category= "PC")
		{
			using (LogContext.PushProperty("SRC", category))
			{
				Serilog.Log.Information(content);
			}

		}
		public static void error(string content, string category = "PC")
		{
			using (LogContext.PushProperty("SRC", category))
			{
				Serilog.Log.Error(content);
			}
		}

		public static void exError(Exception ex, string content, string src = "PC")
		{
			using (LogContext.PushProperty("SRC", src))
			{
				Serilog.Log.Error(ex, content + "\r\n");
			}

		}

	}



}
