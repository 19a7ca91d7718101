/*
 * A console tool that copies or moves files. Main stores the arguments in a static array, and
 * every option is read from that array on demand by properties that look for "-X" or "/X" flags in
 * any letter case. StartCopying walks the source folder through CopyFolder. CopyFolder maps each
 * matching file to a path under the destination folder and hands it to CopyFile. CopyFile resumes,
 * overwrites, prompts about or skips an existing destination, copies in chunks through CopyStream
 * while printing progress dots, and updates the static counters and error table that StartCopying
 * reports at the end.
 */
using System;
using System.IO;
using System.Collections;

namespace drariVo.Tools
{
	internal class MyCopy
	{
		/// <summary>
		/// The result recorded for one file; it picks the counter CopyFile increments and the word
		/// printed after the file name.
		/// </summary>
		enum ActionTaken
		{
			None,
			Prompt,
			Failed,
			Resumed,
			Overwritten,
			Skipped
		}
		/// <summary>
		/// What happened to the source file. None, set after a No answer or a failure, leaves both
		/// the copy and move counters unchanged and prints no tag.
		/// </summary>
		enum CopyAction
		{
			None,
			Copy,
			Move
		}
		const string FailedCopy = "Failed!";
		const string SuccessCopy = "Copied";
		const string SuccessMove = "Moved";
		const string SkippedCopy = "Skipped.";
		const string ResumedCopy = "Resumed.";
		const string OverwrittenCopy = "Overwritten.";

		/// <summary>
		/// Set once in Main before any property reads it. Source and Destination are the first and
		/// second entries, so flags placed before them would be taken as paths.
		/// </summary>
		static string[] strArgs;
		/// <summary>
		/// 32768 is both the default and the "not yet parsed" marker that BufferSize checks before
		/// reading -B.
		/// </summary>
		static int iBufferSize = 32768;
		static int iCopied;
		static int iSkipped;
		static int iResumed;
		static int iOverridden;
		static int iMoved;
		/// <summary>
		/// Maps each failed FileInfo to its exception. Its Count is the failure total, and the
		/// summary lists its entries.
		/// </summary>
		static Hashtable objErrors = new Hashtable();

		[STAThread]
		private static void Main(string[] args)
		{
			strArgs = args;
			// Help is shown when there are no arguments or when a help flag appears anywhere in
			// them.
			if (ShowHelp)
				DisplayHelp();
			else
				StartCopying();
		}
		static int SuccesfullyCopied
		{
			get { return iCopied; }
		}
		static int SuccesfullyMoved
		{
			get { return iMoved; }
		}
		static int FailedCopied
		{
			get { return objErrors.Count; }
		}
		static DirectoryInfo SourceFolder
		{
			get 
			{ 
				// GetFolderPath returns just "\\" for a bare pattern such as "*.txt" that names no
				// folder, and that is read here as the current directory.
				string sourcePath = GetFolderPath(Source);
				if (sourcePath == "\\")
					sourcePath = Directory.GetCurrentDirectory();

				return new DirectoryInfo(sourcePath);
			}
		}
		static string SourceFiles 
		{
			get
			{
				// The text after the last backslash is the search pattern, so "C:\Data\*.log"
				// gives "*.log".
				return GetFilesPath(Source);			
			}
		}
		static DirectoryInfo DestinationFolder
		{
			get
			{
				string destinationPath = GetFolderPath(Destination);
				if (destinationPath == "\\")
					destinationPath = Directory.GetCurrentDirectory();

				return new DirectoryInfo(destinationPath);
			}
		}
		static string DestinationFiles
		{
			get 
			{
				// An existing folder as destination yields an empty string, which means the source
				// names are kept. A missing destination also yields "", because with no backslash
				// the whole empty string is taken. Otherwise the name after the last backslash
				// becomes the destination file name.
				if (!Directory.Exists(Destination))
					return GetFilesPath(Destination);
				else
					return("");
			}
		}
		static bool ResumeCopying
		{
			get 
			{ 
				return ExistsInArray(strArgs, "-R", false, true)||
					ExistsInArray(strArgs, "/R", false, true); 
			}
		}
		static bool Overwrite
		{
			get 
			{ 
				return ExistsInArray(strArgs, "-O", false, true)||
					ExistsInArray(strArgs, "/O", false, true); 
			}
		}
		static bool MoveFiles
		{
			get 
			{ 
				return ExistsInArray(strArgs, "-M", false, true)||
					ExistsInArray(strArgs, "/M", false, true); 
			}
		}
		static string Source
		{
			get 
			{
				if (strArgs.Length>0)
					return(strArgs[0]);
				else
					return null;
			}
		}
		static string Destination
		{
			get 
			{
				// With no destination the files go to the current folder, as a bare name does.
				if (strArgs.Length>1)
					return(strArgs[1]);
				else
					return "";
			}
		}
		static int BufferSize
		{
			get 
			{
				// -B is matched by prefix, and the digits after the two-character flag are
				// kilobytes, so "-B64" gives 64*1024 = 65536 bytes. /B is checked before -B.
				if (iBufferSize == 32768)
				{
					string strValue;
					if (ExistsInArray(strArgs, "/B", false, false))
					{
						strValue = GetArrayValue(strArgs, "/B", false, false);
						iBufferSize = int.Parse(strValue.Substring(2))*1024;
					}
					else if (ExistsInArray(strArgs, "-B", false, false))
					{
						strValue = GetArrayValue(strArgs, "-B", false, false);
						iBufferSize = int.Parse(strValue.Substring(2))*1024;
					}
				}
				return iBufferSize;
			}
		}
		static bool ShowHelp
		{
			get 
			{
				return(strArgs.Length==0||
					ExistsInArray(strArgs, "-H", false, true)||
					ExistsInArray(strArgs, "-?", false, true)||
					ExistsInArray(strArgs, "/H", false, true)||
					ExistsInArray(strArgs, "/?", false, true)); 
			}
		}
		static bool PromptAction
		{
			get 
			{
				return ExistsInArray(strArgs, "-P", false, true)||
					ExistsInArray(strArgs, "/P", false, true); 
			}
		}
		static bool RecursiveFolders
		{
			get 
			{ 
				return ExistsInArray(strArgs, "-D", false, true)||
					ExistsInArray(strArgs, "/D", false, true); 
			}
		}
		static bool ShowSummary
		{
			get 
			{ 
				return ExistsInArray(strArgs, "-S", false, true)||
					ExistsInArray(strArgs, "/S", false, true); 
			}
		}
		static void DisplayHelp()
		{
			Console.WriteLine("Copies one or more files to another location.");
			Console.WriteLine();
			Console.WriteLine("MyCopy [source] [destination] [-R | -O] [-D] [-M] [-P] [-B###]");
			Console.WriteLine();
			Console.WriteLine("  source        Specifies the file or files to be copied.");
			Console.WriteLine("  destination   Specifies the directory and/or filename for the new file(s).");
			Console.WriteLine("  -R            Resumes copy of file(s) that were interupted previously.");
			Console.WriteLine("                This parameter is network safe.");
			Console.WriteLine("  -D            Will recursively copy file(s) from folders within the current");
			Console.WriteLine("                folder.");
			Console.WriteLine("  -M            Move files instead of copying them.");
			Console.WriteLine("  -P            Causes prompting to confirm the action you want to perform");
			Console.WriteLine("                on the file.");
			Console.WriteLine("  -S            Show summary report after completion.");
			Console.WriteLine("  -B###         Sets the buffer size used for copying the files.");
			Console.WriteLine();
		}
		static void StartCopying()
		{
			// Times the whole CopyFolder walk. The totals printed afterwards come from the static
			// fields that CopyFile updates.
			DateTime startTime = DateTime.Now;
			CopyFolder(SourceFolder);
			TimeSpan elapsedTime = DateTime.Now - startTime;
			// Only the milliseconds are zero-padded, so 1 minute 5 seconds 7 ms prints as "0:1:5.007".
			string strElapsed = elapsedTime.Hours.ToString()+":"+
				elapsedTime.Minutes.ToString()+":"+
				elapsedTime.Seconds.ToString()+"."+
				elapsedTime.Milliseconds.ToString("000");

			Console.WriteLine();
			if (MoveFiles)
				Console.WriteLine(SuccesfullyMoved.ToString()+" file(s) moved. ");
			else
				Console.WriteLine(SuccesfullyCopied.ToString()+" file(s) copied. ");
			Console.WriteLine(FailedCopied.ToString()+" file(s) failed. ");
			if (ShowSummary)
			{
				// With -R the overwrite count is left out, with -P all three counts are shown, and
				// otherwise only overwrites are shown.
				if (ResumeCopying)
				{
					Console.WriteLine(iResumed.ToString()+" file(s) resumed. ");
					Console.WriteLine(iSkipped.ToString()+" file(s) skipped. ");
				}
				else if (PromptAction)
				{
					Console.WriteLine(iOverridden.ToString()+" file(s) overwritten. ");
					Console.WriteLine(iResumed.ToString()+" file(s) resumed. ");
					Console.WriteLine(iSkipped.ToString()+" file(s) skipped. ");
				}
				else
					Console.WriteLine(iOverridden.ToString()+" file(s) overwritten. ");
				if (objErrors.Count>0)
				{
					Console.WriteLine();
					Console.WriteLine("[ Failed Files ]");
					foreach (FileInfo fileFailed in objErrors.Keys)
					{
						Console.WriteLine("File : "+fileFailed.FullName);
						// The full path is replaced by the bare name in the exception message,
						// since the line above already shows the path.
						Console.WriteLine("Error: "+((Exception)objErrors[fileFailed]).Message.Replace(fileFailed.FullName, fileFailed.Name));
						Console.WriteLine("------");
					}
				}
				
				Console.WriteLine();
				Console.WriteLine("Time: "+strElapsed);
			}							
		}
		static string GetFolderPath(string FullPath)
		{
			string FolderPath="";
			int index=-1;

			// An existing folder is taken whole. Otherwise the text before the last backslash is
			// the folder, so "C:\Data\*.log" gives "C:\Data\". The result always ends in a
			// backslash.
			if (Directory.Exists(FullPath))
				FolderPath = FullPath;
			else
			{
				index = FullPath.LastIndexOf("\\");
				if (index != -1)
					FolderPath = FullPath.Substring(0, index);
			}

			if (!FolderPath.EndsWith("\\"))
				FolderPath += "\\";

			return FolderPath;
		}
		static string GetFilesPath(string FullPath)
		{
			string Files = FullPath.Substring
				(FullPath.LastIndexOf("\\")+1, FullPath.Length-FullPath.LastIndexOf("\\")-1);				
			return(Files);
		}
		static int FindInArray
			(string[] Array, string SearchString, bool CaseSensative, bool ExactMatch)
		{
			int index = -1;
			string strCompare=null;

			// Returns the index of the first matching entry, or -1. When case does not matter both
			// sides are lowered, so "-r" matches "-R". Without an exact match an entry need only
			// start with the search text, which is how "-B" finds "-B64".
			for (int i=0; i<Array.Length; i++)
			{
				strCompare = Array[i];

				if (!CaseSensative)
				{
					strCompare = strCompare.ToLower();
					SearchString = SearchString.ToLower();
				}
				
				if (ExactMatch)
				{
					if (strCompare == (SearchString))
					{
						index = i;
						break;
					}
				}
				else
				{
					if (strCompare.StartsWith(SearchString))
					{
						index = i;
						break;
					}
				}
			}
			return(index);
		}
		static bool ExistsInArray
			(string[] Array, string SearchString, bool CaseSensative, bool ExactMatch)
		{
			return FindInArray(Array, SearchString, CaseSensative, ExactMatch)!=-1;
		}
		static string GetArrayValue
			(string[] Array, string SearchString, bool CaseSensative, bool ExactMatch)
		{
			// Callers check ExistsInArray first, because a missing entry would give index -1 here.
			return Array[FindInArray(Array, SearchString, CaseSensative, ExactMatch)];
		}
		static void CopyFolder(DirectoryInfo Source)
		{
			// Copies each file in this folder that matches the source pattern, using the same
			// pattern in every subfolder.
			FileInfo[] Files = Source.GetFiles(SourceFiles);

			for (int i=0; i<Files.Length; i++)
			{

				string strNewPath = Source.FullName;
				// Swaps the source root prefix for the destination root. With source root C:\A\
				// and destination D:\B\, folder C:\A\Sub maps to D:\B\Sub\.
				strNewPath= strNewPath.Replace(SourceFolder.FullName, DestinationFolder.FullName)+"\\";

				// The destination folder is created before the first file is written into it.
				if (!Directory.Exists(strNewPath))
					Directory.CreateDirectory(strNewPath);

				if (DestinationFiles == "")
					strNewPath += Files[i].Name;
				else
					strNewPath += DestinationFiles;

				CopyFile(Files[i], new FileInfo(strNewPath));
			}

		
			if (RecursiveFolders)
			{
				// With -D, subfolders are visited after this folder's own files.
				DirectoryInfo[] Folders = Source.GetDirectories();
				foreach (DirectoryInfo directory in Folders)
				{
					// A destination inside the source is not copied into itself again and again.
					if (directory.FullName != DestinationFolder.FullName.TrimEnd(Path.DirectorySeparatorChar))
						CopyFolder(directory);
				}
			}
		}
		static void CopyFile(FileInfo Source, FileInfo Destination)
		{
			FileStream SourceStream=null, DestinationStream=null;
			// Length is read before the streams open, and the copy loop runs until the source
			// position reaches it.
			long lngLength = Source.Length;
			long lngPos = 0;
			int iBufferSize = 0;
			int iLastPercentage = 0;
			int iPercentage = 0;
			ActionTaken actTaken = ActionTaken.None;
			CopyAction copyAction = CopyAction.Copy;

			Console.Write(Source.Name+"...");

			try
			{
				// A non-numeric -B value throws here, so each file is reported as failed.
				iBufferSize = BufferSize;

				SourceStream = Source.OpenRead();
				DestinationStream = Destination.OpenWrite();

				if (Destination.Exists)
				{
					// An existing but empty destination is treated like a new file: actTaken stays
					// None and copying starts at byte 0.
					if (Destination.Length != 0)
					{
						if (ResumeCopying)
						{
							actTaken = ActionTaken.Resumed;
							// Both streams jump to the destination's length, so a 10,000-byte
							// source with 4,096 bytes already written copies only the last 5,904.
							SourceStream.Position = Destination.Length;
							DestinationStream.Position = Destination.Length;
						}
						else if (Overwrite)
							actTaken = ActionTaken.Overwritten;
						else if (PromptAction)
						{
							char chInput = '\u0001'; // Force Response
							Console.Write("Overwrite "+Destination.Name+"? <Yes/No/Resume>:");
							// Any answer not starting with Y, N or R asks again. Only the first
							// character of the upper-cased answer counts, so "yes" means Y.
							while (chInput != 'Y' && 
								chInput != 'N' && chInput != 'R')
							{
								string strInput = Console.ReadLine().ToUpper();
								if (strInput.Length > 0)
									chInput = strInput[0];
							}

							switch (chInput)
							{
								case 'R':
									actTaken = ActionTaken.Resumed;
									SourceStream.Position = Destination.Length;
									DestinationStream.Position = Destination.Length;
									break;
								case 'N':
									actTaken = ActionTaken.Skipped;
									copyAction = CopyAction.None;
									break;
								case 'Y':
									actTaken = ActionTaken.Overwritten;
									break;
							}
						}
						else
							actTaken = ActionTaken.Overwritten;
					}
				}

				// OpenWrite keeps the old length, so an overwrite drops the old bytes first,
				// even for an empty source.
				if (actTaken == ActionTaken.Overwritten)
					DestinationStream.SetLength(0);

				// Skip 0 byte files
				if (actTaken != ActionTaken.Skipped&&SourceStream.Position==lngLength)
					actTaken = ActionTaken.Skipped;

				while (actTaken != ActionTaken.Skipped && SourceStream.Position != lngLength)
				{
					lngPos = SourceStream.Position;
					// The last chunk shrinks to the bytes left, so 70,000 bytes with a 32,768
					// buffer copies 32,768, then 32,768, then 4,464.
					if (lngLength-lngPos < iBufferSize)
						iBufferSize = Convert.ToInt32(lngLength-lngPos);

					// Reading and writing advance both stream positions by the chunk, which is
					// what moves the loop forward.
					CopyStream(ref SourceStream, ref DestinationStream, iBufferSize);

					// Progress is counted in tenths of the position before the chunk, for example
					// 40,000 of 100,000 gives 4. A dot is printed only when the tenth changes.
					iPercentage = Convert.ToInt32((Convert.ToDecimal(lngPos)/Convert.ToDecimal(lngLength))*10);
					if (iPercentage != iLastPercentage)
					{
						Console.Write('.');
						iLastPercentage = iPercentage;
					}
				}
				SourceStream.Close();
				
				// The source is deleted unless the prompt was answered No.
				if (MoveFiles && copyAction != CopyAction.None)
				{
					copyAction = CopyAction.Move;
					Source.Refresh();
					Source.Delete();
				}

				// These counters are kept apart from the copy and move counts, so a resumed file
				// is counted both here and as copied, and an empty source counts as both skipped
				// and copied.
				switch (actTaken)
				{
					case ActionTaken.Skipped:
						iSkipped++;
						break;
					case ActionTaken.Resumed:
						iResumed++;
						break;
					case ActionTaken.Overwritten:
						iOverridden++;
						break;
				}

				switch (copyAction)
				{
					case CopyAction.Copy:
						iCopied++;
						break;
					case CopyAction.Move:
						iMoved++;
						break;
				}
			}
			catch (IOException ex)
			{
				// A failure clears copyAction, so no tag is printed and no success counter rises.
				// The exception is kept for the summary.
				actTaken = ActionTaken.Failed;
				copyAction = CopyAction.None;
				objErrors.Add(Source, ex);
			}
			catch (Exception ex)
			{
				actTaken = ActionTaken.Failed;
				copyAction = CopyAction.None;
				objErrors.Add(Source, ex);
			}
			finally
			{
				// SourceStream may already be closed after a successful loop, so CanRead guards against
				// a second Close.
				if (SourceStream!=null)
					if (SourceStream.CanRead)
						SourceStream.Close();
				
				if (DestinationStream!=null)
					DestinationStream.Close();

				// Show what was done for this file...
				switch (copyAction)
				{
					case CopyAction.Move:
						Console.Write("[Moved] ");
						break;
					case CopyAction.Copy:
						Console.Write("[Copied] ");
						break;
				}
				// None prints only a line end, after the tag of a file that was written fresh.
				switch (actTaken)
				{
					case ActionTaken.Skipped:
						Console.WriteLine(SkippedCopy);
						break;
					case ActionTaken.Failed:
						Console.WriteLine(FailedCopy);
						break;
					case ActionTaken.Resumed:
						Console.WriteLine(ResumedCopy);
						break;
					case ActionTaken.Overwritten:
						Console.WriteLine(OverwrittenCopy);
						break;
					case ActionTaken.None:
						Console.WriteLine();
						break;
				}
			}
		}
		static void CopyStream(ref FileStream Source, ref FileStream Destination, int BufferSize)
		{
			// Reads a chunk of BufferSize bytes from the source's current position into a new
			// buffer and writes it at the destination's current position. The flush after each
			// write pushes the chunk out of the stream's buffer before the next one, so the
			// destination length keeps pace with the copy.
			byte[] buffer = new byte[BufferSize];

			if (Source.CanRead)
				Source.Read(buffer, 0, BufferSize);
			if (Destination.CanWrite)
			{
				Destination.Write(buffer, 0, BufferSize);
				Destination.Flush();
			}
		}
	}
}
