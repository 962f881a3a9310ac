/*
 * Wraps one session importer and one exporter behind a single file interface, both built on the
 * domain's session controller with the same file version. Their progress, completion and error
 * events pass through shared handlers, so subscribers see one stream and cannot tell which worker
 * raised an event. LastException is cleared when an import or export starts and is set by any
 * forwarded error. Busy is true while either worker is running.
 */
using System;
using System.IO;
using System.Reflection;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
	internal sealed class FileIO : IFileIO
	{
		private readonly X2SessionImporter importer;
		private readonly X2SessionExporter exporter; 

		public event Action<int> ProgressChanged;
		public event Action TaskCompleted;
		public event Action<Exception,string> ErrorOccurred;

		public bool Busy
		{
			get { return importer.Busy || exporter.Busy; }
		}

		public FileIO(X2Domain x2Domain, int fileVersion)
		{
			// The cast requires the domain's controller to be an X2SessionController; any other
			// implementation throws InvalidCastException here.
			importer = new X2SessionImporter((X2SessionController)x2Domain.SessionController, fileVersion);
			importer.ProgressChanged += OnProgressChanged;
			importer.TaskCompleted += OnTaskCompleted;
			importer.ErrorOccurred += OnErrorOccurred;

			exporter = new X2SessionExporter((X2SessionController) x2Domain.SessionController, fileVersion);
			exporter.TaskCompleted += OnTaskCompleted;
			exporter.ProgressChanged += OnProgressChanged;	
			exporter.ErrorOccurred += OnErrorOccurred;
		}

	    public void ImportSession(string filename)
		{
			LastException = null;
			importer.ImportSession(filename);
		}
		
		public bool ExportSession(string filename, bool async = true)
		{
			LastException = null;
			var exported = exporter.ExportSession(filename, async);
			// Copies the exporter's own record, which its synchronous path sets to a generic
			// IOException on failure and leaves null on success.
			LastException = exporter.LastException;
			return exported;
		}

		public Exception LastException { get; private set; }

		public bool FileExists(string filename)
		{
			return File.Exists(filename);
		}

		public StreamReader GetStream(string filename)
		{
			return new StreamReader(filename);
		}

		public void Cancel()
		{
		}

		/// <summary>
		/// Builds the application-data folder, extended by the company name and then the product
		/// name, each only when exactly one such attribute is declared; e.g. company A and product
		/// B give AppData\A\B.
		/// </summary>
		public static string GetUserStoragePath()
		{
			// Without an entry assembly (a host that is not the program, such as a test runner's
			// application domain) the names come from this assembly.
			Assembly entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

			//Default to %appdata%
			var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

			//Check if company is specified
			var attributes = entryAssembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
			if (attributes.Length == 1)
			{
				path = Path.Combine(path, ((AssemblyCompanyAttribute)attributes[0]).Company);
			}

			//Check if application name is specified
			attributes = entryAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
			if (attributes.Length == 1)
			{
				path = Path.Combine(path, ((AssemblyProductAttribute)attributes[0]).Product);
			}

			//Create if it doesn't exist
			if (!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch (Exception ex)
				{
					// A creation failure is only logged; the path is still returned and may not
					// exist.
					X2VLogger.Log("Unable to create directory for storing user specific data.", ex);
				}
			}

			return path;
		}

		private void OnErrorOccurred(Exception exception, string message)
		{
			// This is recorded before listeners run, so a handler can already read it from
			// LastException.
			LastException = exception;
			if (ErrorOccurred != null)
				ErrorOccurred.Invoke(exception, message);
		}

		private void OnTaskCompleted()
		{
			if (TaskCompleted != null)
				TaskCompleted.Invoke();
		}
		
		private void OnProgressChanged(int i)
		{
			if (ProgressChanged != null)
				ProgressChanged.Invoke(i);
		}
	}
}
