/*
 * Integration tests that start the copy tool as a child process in its own temporary folder, give
 * it standard input, and check both its printed output and the files it leaves behind. Each test
 * creates source files with Write, calls Run with path and switch arguments, then checks results
 * with Read or File.Exists. All of these go through PathOf, so every file stays inside the folder
 * for that test. xUnit creates a new instance for each test, so each test gets a fresh folder, and
 * Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace drariVo.Tools.Tests
{
	// Runs the built MyCopy.exe under Mono with MONO_IOMAP=all, as a user does, in a fresh folder.
	public class MyCopyTests : IDisposable
	{
		/// <summary>
		/// First throws if the test assembly has no "MyCopyExe" metadata entry, and then every test
		/// fails during type initialization.
		/// </summary>
		static readonly string ExePath = typeof(MyCopyTests).Assembly
			.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "MyCopyExe").Value;

		/// <summary>
		/// This field initializer runs once per test instance and creates a uniquely named folder
		/// each time.
		/// </summary>
		readonly string strFolder = Directory.CreateTempSubdirectory("mycopy").FullName;

		public void Dispose()
		{
			// The delete is recursive, so it also removes the subfolders the tool created.
			Directory.Delete(strFolder, true);
		}

		string Run(string strInput, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono");
			// The path is made absolute because the working directory below is the temp folder,
			// and a relative path would otherwise be resolved against it.
			info.ArgumentList.Add(Path.GetFullPath(ExePath));
			// ArgumentList passes each argument as one item, so backslash paths and patterns such
			// as "*.txt" reach the tool unchanged.
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			info.WorkingDirectory = strFolder;
			info.Environment["MONO_IOMAP"] = "all";
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(strInput);
				// Closing stdin gives the tool end of input once the scripted answers run out.
				process.StandardInput.Close();
				string strOutput = process.StandardOutput.ReadToEnd();
				string strError = process.StandardError.ReadToEnd();
				Assert.True(process.WaitForExit(60000));
				// A nonzero exit fails the test, and the message shows both output streams.
				Assert.True(process.ExitCode == 0, strOutput + strError);
				return strOutput;
			}
		}

		string PathOf(string strName)
		{
			return Path.Combine(strFolder, strName);
		}

		void Write(string strName, string strText)
		{
			// Parent folders are created first, so names such as "a/sub/deep/z.txt" can be written
			// in one call.
			Directory.CreateDirectory(Path.GetDirectoryName(PathOf(strName)));
			File.WriteAllText(PathOf(strName), strText);
		}

		string Read(string strName)
		{
			return File.ReadAllText(PathOf(strName));
		}

		/// <summary>
		/// The empty row runs the tool with no arguments. The other rows pass real paths, to show
		/// that a help switch in either "-" or "/" form stops the copy.
		/// </summary>
		[Theory]
		[InlineData()]
		[InlineData(".\\a\\x.txt", ".\\b", "-H")]
		[InlineData(".\\a\\x.txt", ".\\b", "-?")]
		[InlineData(".\\a\\x.txt", ".\\b", "/H")]
		[InlineData(".\\a\\x.txt", ".\\b", "/?")]
		public void HelpPrintsUsageAndCopiesNothing(params string[] args)
		{
			Write("a/x.txt", "hello");
			string strOutput = Run("", args);
			Assert.Contains("MyCopy [source] [destination] [-R | -O] [-D] [-M] [-P] [-B###]", strOutput);
			Assert.Contains("-B###         Sets the buffer size", strOutput);
			Assert.False(Directory.Exists(PathOf("b")));
		}

		[Fact]
		public void CopyIntoFolderToOneNameAndInCurrentFolder()
		{
			Write("a/x.txt", "hello\n");
			Write("a/y.txt", "world\n");
			Write("a/y.dat", "other\n");
			Directory.CreateDirectory(PathOf("b"));

			// Only the two .txt files match the pattern, so y.dat must not appear in b.
			string strOutput = Run("", ".\\a\\*.txt", ".\\b");
			Assert.Contains("2 file(s) copied.", strOutput);
			Assert.Equal("hello\n", Read("b/x.txt"));
			Assert.Equal("world\n", Read("b/y.txt"));
			Assert.False(File.Exists(PathOf("b/y.dat")));

			// The destination names a file that does not exist inside an existing folder, so the
			// source is copied under that new name.
			Run("", ".\\a\\x.txt", ".\\b\\new.txt");
			Assert.Equal("hello\n", Read("b/new.txt"));

			Write("x.txt", "here\n");
			Assert.Contains("1 file(s) copied.", Run("", "x.txt", "y.txt"));
			Assert.Equal("here\n", Read("y.txt"));

			Directory.CreateDirectory(PathOf("c"));
			Run("", "*.txt", ".\\c");
			Assert.Equal("here\n", Read("c/x.txt"));
			Assert.Equal("here\n", Read("c/y.txt"));

			// With no destination given, the file lands in the working directory.
			Assert.Contains("1 file(s) copied.", Run("", ".\\a\\y.dat"));
			Assert.Equal("other\n", Read("y.dat"));
		}

		[Fact]
		public void RecursiveCopyMirrorsSubfolders()
		{
			Write("a/x.txt", "top");
			Write("a/sub/deep/z.txt", "deep");
			Directory.CreateDirectory(PathOf("b"));

			Run("", ".\\a\\*.txt", ".\\b");
			Assert.False(Directory.Exists(PathOf("b/sub")));

			// The count of 2 is x.txt plus the nested z.txt.
			Assert.Contains("2 file(s) copied.", Run("", ".\\a\\*.txt", ".\\b", "/D"));
			Assert.Equal("top", Read("b/x.txt"));
			Assert.Equal("deep", Read("b/sub/deep/z.txt"));

			// A destination inside the source is not copied into itself.
			Directory.CreateDirectory(PathOf("a/copy"));
			// The count stays at 2 because the new copy folder is not itself copied into.
			Assert.Contains("2 file(s) copied.", Run("", ".\\a\\*.txt", ".\\a\\copy", "-D"));
			Assert.Equal("deep", Read("a/copy/sub/deep/z.txt"));
			Assert.False(Directory.Exists(PathOf("a/copy/copy")));
		}

		[Fact]
		public void MoveRemovesSourceButNotOneDeclined()
		{
			Write("a/x.txt", "hello");
			Write("a/y.txt", "world");
			Write("b/y.txt", "OLD");

			string strOutput = Run("", ".\\a\\x.txt", ".\\b", "-M");
			Assert.Contains("x.txt...[Moved]", strOutput);
			Assert.Contains("1 file(s) moved.", strOutput);
			Assert.False(File.Exists(PathOf("a/x.txt")));
			Assert.Equal("hello", Read("b/x.txt"));

			// The "n" answers the prompt for the existing y.txt, so the source must stay in place.
			strOutput = Run("n\n", ".\\a\\y.txt", ".\\b", "-M", "-P", "-S");
			Assert.DoesNotContain("[Moved]", strOutput);
			Assert.Contains("0 file(s) moved.", strOutput);
			Assert.Contains("1 file(s) skipped.", strOutput);
			Assert.Equal("world", Read("a/y.txt"));
			Assert.Equal("OLD", Read("b/y.txt"));
		}

		[Fact]
		public void ResumeContinuesPartialAndSkipsComplete()
		{
			// The source is 6000 characters and the destination holds the first 2500, so resuming
			// has to append the remaining 3500.
			string strText = new string('x', 3000) + new string('y', 3000);
			Write("a/x.txt", strText);
			Write("a/y.txt", "done");
			Write("b/x.txt", strText.Substring(0, 2500));
			Write("b/y.txt", "done");

			string strOutput = Run("", ".\\a\\*.txt", ".\\b", "-R", "-S");
			Assert.Equal(strText, Read("b/x.txt"));
			Assert.Contains("Resumed.", strOutput);
			Assert.Contains("y.txt...[Copied] Skipped.", strOutput);
			Assert.Contains("1 file(s) resumed.", strOutput);
			Assert.Contains("1 file(s) skipped.", strOutput);
		}

		[Theory]
		[InlineData("", "-O")]
		[InlineData("", "-S")] // no switch but the summary
		[InlineData("y\ny\n", "-P")]
		public void OverwriteReplacesLongerDestination(string strInput, string strSwitch)
		{
			// One source is shorter than its 20-character destination and one is empty over a
			// 3-character one, so both results show the old content was not kept. In the "-P" row,
			// each "y" answers one prompt.
			Write("a/x.txt", "hello\n");
			Write("b/x.txt", new string('A', 20));
			Write("a/empty.txt", "");
			Write("b/empty.txt", "old");

			string strOutput = Run(strInput, ".\\a\\*.txt", ".\\b", strSwitch, "-S");
			Assert.Contains("Overwritten.", strOutput);
			Assert.Contains("1 file(s) overwritten.", strOutput);
			Assert.Equal("hello\n", Read("b/x.txt"));
			Assert.Equal("", Read("b/empty.txt"));
		}

		[Fact]
		public void PromptAsksAgainOnEmptyLineThenSkipsOrResumes()
		{
			Write("a/x.txt", "hello");
			Write("b/x.txt", "he");

			// The two empty lines must each produce the prompt again before "N" declines the
			// overwrite.
			string strOutput = Run("\n\nN\n", ".\\a\\x.txt", ".\\b", "-P");
			Assert.Contains("Overwrite x.txt? <Yes/No/Resume>:Skipped.", strOutput);
			Assert.Equal("he", Read("b/x.txt"));

			// "he" is a prefix of "hello", so resuming appends "llo".
			strOutput = Run("r\n", ".\\a\\x.txt", ".\\b", "-P", "-S");
			Assert.Contains("Resumed.", strOutput);
			Assert.Contains("1 file(s) resumed.", strOutput);
			Assert.Equal("hello", Read("b/x.txt"));
		}

		[Fact]
		public void SummaryListsFailedFileAndTime()
		{
			Write("a/x.txt", "hello");
			Write("a/y.txt", "world");
			// A folder named y.txt in the destination makes that one copy fail, while x.txt still
			// copies.
			Directory.CreateDirectory(PathOf("b/y.txt"));

			string strOutput = Run("", ".\\a\\*.txt", ".\\b", "-S");
			Assert.Contains("y.txt...Failed!", strOutput);
			Assert.Contains("1 file(s) copied.", strOutput);
			Assert.Contains("1 file(s) failed.", strOutput);
			Assert.Contains("[ Failed Files ]", strOutput);
			Assert.Contains("File : " + PathOf("a/y.txt"), strOutput);
			Assert.Matches("\nError: .+\n", strOutput);
			// Carriage returns are removed so the pattern also matches CRLF output.
			Assert.Matches("\nTime: \\d+:\\d+:\\d+\\.\\d{3}\n", strOutput.Replace("\r", ""));
			Assert.Equal("hello", Read("b/x.txt"));
		}

		[Theory]
		[InlineData("-B1")]
		[InlineData("/B2")]
		public void BufferSizeStillCopiesExactly(string strSwitch)
		{
			// Concatenating 0 to 999 gives 10×1 + 90×2 + 900×3 = 2890 characters.
			string strText = string.Concat(Enumerable.Range(0, 1000).Select(i => i.ToString()));
			Write("a/x.txt", strText);

			// A one-chunk copy prints no progress dot after "x.txt...".
			Assert.Contains("x.txt....", Run("", ".\\a\\x.txt", ".\\b\\x.txt", strSwitch));
			// The content must match exactly even with these tiny buffer switches.
			Assert.Equal(strText, Read("b/x.txt"));
		}
	}
}
