// Stand-in for ShellLib.ShellFileOperation, the third-party wrapper of the Windows shell's
// SHFileOperation. Only what the CopyFiles dialog uses: a copy of each source file to the
// destination file at the same index, done with System.IO; no progress window.
using System;
using System.IO;

namespace ShellLib
{
	public class ShellFileOperation
	{
		public enum FileOperations
		{
			FO_COPY = 0x0002
		}

		[Flags]
		public enum ShellFileOperationFlags
		{
			FOF_MULTIDESTFILES = 0x0001,
			FOF_NOCONFIRMMKDIR = 0x0200
		}

		public FileOperations Operation;
		public ShellFileOperationFlags OperationFlags;
		public IntPtr OwnerWindow;
		public string ProgressTitle;
		public string[] SourceFiles;
		public string[] DestFiles;

		/// <summary>Copies each source file to its destination file, making missing folders and
		/// replacing files already there.</summary>
		/// <returns>true when every file was copied, false when one could not be.</returns>
		public bool DoOperation()
		{
			// Operation, flags, owner window and title are ignored here, unlike the shell wrapper.
			try
			{
				for (int i = 0; i < SourceFiles.Length; i++)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(DestFiles[i]));
					File.Copy(SourceFiles[i], DestFiles[i], true);
				}
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}
