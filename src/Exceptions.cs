/*
 * Builds exception messages that carry location details. A message-based constructor appends a
 * list of source files and line numbers from the current thread's stack, while the exception-based
 * constructor appends the wrapped exception's message and stack trace. Every derived class passes
 * its message straight to the base, so all of them share this format.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Sonata.UtilsCOM
{
    public class SonException: Exception
    {
		public SonException(string message) 
			: base(Trace(message)) {}
		public SonException(Exception ex)
			: base(Trace(ex)) { }
		/// <summary>
		/// Because the argument is typed as Exception, the Exception constructor resolves to this
		/// overload. The wrapped exception's text is copied into the new message, but the exception
		/// is not set as InnerException.
		/// </summary>
		private static string Trace(Exception ex)
		{
			return ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace;
		}
		public static string Trace(string message)
        {
            string ProjectName = "Sonata2";
			string S = "";

			// Passing true asks for file and line info. Frames with no source info have an empty
			// or null file name and are skipped below.
			StackTrace Trace = new StackTrace(Thread.CurrentThread, true);

			foreach (StackFrame Frame in Trace.GetFrames())
			{
				String FileName = Frame.GetFileName();
				if (FileName == null || FileName == "") continue;
				// This skips frames from this file, so the constructors and Trace itself do not
				// appear in the list.
				if (FileName.Contains("Exceptions.cs")) continue;
				// The path is cut after the project name and one separator. For example,
				// "C:\w\Sonata2\src\A.cs" becomes "src\A.cs". This happens only if at least one
				// character remains after the separator.
				int ix = FileName.IndexOf(ProjectName);
				if (ix >= 0 && ix + ProjectName.Length + 1 < FileName.Length)
				{
					FileName = FileName.Substring(ix + ProjectName.Length + 1);
				}
				S += "    " + FileName + ",  " + Frame.GetFileLineNumber() + Environment.NewLine;
			}
			
			return message + Environment.NewLine + Environment.NewLine + S;
		}
	}

	public class SonNetException: SonException
    {
		public SonNetException(string message) 
			: base(message) {}		
	}
	public class SonDBException : SonException
	{
		public SonDBException(string message) : base(message) { }
	}
	public class SonRestrictedException : SonException
	{
		public SonRestrictedException(string message) : base(message) { }
	}
	public class SonArgumentException : SonException
	{
		public SonArgumentException(string message) : base(message) { }
	}
	public class SonParseException : SonException
	{
		public SonParseException(string message) : base(message) { }
	}
	public class SonReportException : SonException
	{
		public SonReportException(string message) : base(message) { }
	}
	public class SonImportException : SonException
	{
		public SonImportException(string message) : base(message) { }
	}
	public class SonExportException : SonException
	{
		public SonExportException(string message) : base(message) { }
	}
	public class SonCryptoException : SonException
	{
		public SonCryptoException(string message) : base(message) { }
	}
	public class SonPrivateKeyInactiveException : SonException
	{
		public SonPrivateKeyInactiveException(string message) : base(message) { }
	}
	public class SonFileException : SonException
	{
		public SonFileException(string message): base(message) { }
	}
	public class SonDllException : SonException
	{
		public SonDllException(string message): base(message) { }
	}
	public class SonFrameException : SonException
	{
		public SonFrameException(string message) : base(message) { }
	}
	public class SonNotImplementedException : SonException
	{
		public SonNotImplementedException(string message) 
			: base(message) {}
		/// <summary>
		/// With no argument, the message text is the fixed word "NotImplemented".
		/// </summary>
		public SonNotImplementedException() 
			: base("NotImplemented") {}
	}
	public class SonWpfException : SonException
	{
		public SonWpfException(string message) : base(message) { }
	}
	public class SonDocumentException: SonException
	{
		public SonDocumentException(string message): base(message) { }
	}
	public class SonSoapException : SonException
	{
		public SonSoapException(string message) : base(message) { }
	}
	public class SonXmlException : SonException
	{
		public SonXmlException(string message) : base(message) { }
	}

}
