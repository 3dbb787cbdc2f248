/*
 * Each test writes .vm sources into a new temporary folder, runs the built csvm1.dll through
 * dotnet in that folder, and feeds its questions from standard input. It then reads the .asm or
 * VMError.log the program leaves there, and runs the .asm on Machine to check RAM. Translate sets
 * dir, output and exitCode, which Read, Run and the asserts use afterwards, so every test calls it
 * first. The answers give, in order, the path, the line-comment choice and the init choice, plus
 * further lines where a test needs them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace csvm1.Tests
{
	/// <summary>
	/// Runs csvm1 as a user does and checks what it writes, the .asm by running it on Machine.
	/// </summary>
	public class TranslatorTests
	{
		private string dir;
		private string output;
		private int exitCode;

		// Writes the files (name, text, name, text, ...) into a fresh folder, starts the program
		// there and gives it the answers on standard input.
		private void Translate(string answers, params string[] files) {
			dir = Directory.CreateTempSubdirectory("csvm1").FullName;
			for (int i = 0; i < files.Length; i += 2) {
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
				File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
			}
			var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "csvm1.dll")) {
				WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
			using var process = Process.Start(info);
			process.StandardInput.Write(answers);
			// Closing input means that any question beyond the given answers reads end of input
			// instead of waiting forever.
			process.StandardInput.Close();
			// The output is read to its end before the wait, so a full output pipe cannot block
			// the child while the test waits for it to exit.
			output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			exitCode = process.ExitCode;
		}

		private string Read(string name) => File.ReadAllText(Path.Combine(dir, name));

		private short[] Run(string asm, params (int, short)[] preset) => Machine.Run(Read(asm), preset);

		[Fact]
		public void ArithmeticAndLogicLeaveTheirResultsOnTheStack() {
			Translate("Arith.vm\nN\nN\n\n", "Arith.vm", string.Join("\n",
				"push constant 7", "push constant 8", "add", "push constant 10", "push constant 4", "sub",
				"push constant 3", "neg", "push constant 5", "push constant 5", "eq", "push constant 5",
				"push constant 6", "eq", "push constant 9", "push constant 2", "gt", "push constant 9",
				"push constant 2", "lt", "push constant 12", "push constant 10", "and", "push constant 12",
				"push constant 3", "or", "push constant 0", "not"));
			short[] ram = Run("Arith.asm");
			// A true comparison pushes -1 and a false one pushes 0. Here 7+8=15, 10-4=6, 12&10=8
			// and 12|3=15, and ten results leave SP at 256+10=266.
			Assert.Equal(new short[] { 15, 6, -3, -1, 0, -1, 0, 8, 15, -1 }, ram[256..266]);
			Assert.Equal(266, ram[0]);
		}

		[Fact]
		public void PushAndPopReachEverySegment() {
			Translate("Seg.vm\nN\nN\n\n", "Seg.vm", string.Join("\n",
				"push constant 10", "pop local 2", "push constant 21", "pop argument 1",
				"push constant 3030", "pop pointer 0", "push constant 3040", "pop pointer 1",
				"push constant 32", "pop this 2", "push constant 46", "pop that 6",
				"push constant 36", "pop temp 6", "push constant 77", "pop static 3",
				"push local 2", "push argument 1", "add", "push this 2", "push that 6", "add",
				"push temp 6", "push static 3", "add", "push pointer 0", "push pointer 1", "sub"));
			// LCL=300 and ARG=400 are preset, so local 2 is 302 and argument 1 is 401. The pointer
			// pops set THIS=3030 and THAT=3040, and temp 6 is 5+6=11. The pushes then give
			// 10+21=31, 32+46=78, 36+77=113 and 3030-3040=-10.
			short[] ram = Run("Seg.asm", (1, 300), (2, 400));
			Assert.Equal(new short[] { 31, 78, 113, -10 }, ram[256..260]);
			Assert.Equal(new short[] { 10, 21, 3030, 3040, 32, 46, 36 },
				new[] { ram[302], ram[401], ram[3], ram[4], ram[3032], ram[3046], ram[11] });
			// A file in another folder names its statics and its .asm by its bare name.
			Translate("in/St.vm\nN\nN\n\n", "in/St.vm", "push constant 4\npop static 1");
			Assert.Contains("@St.1", Read("St.asm"));
		}

		[Fact]
		public void LabelsLoopAndSkipOutsideFunctions() {
			Translate("Loop.vm\nN\nN\n\n", "Loop.vm", string.Join("\n",
				"push constant 5", "pop temp 0", "push constant 0", "pop temp 1", "label LOOP",
				"push temp 1", "push temp 0", "add", "pop temp 1", "push temp 0", "push constant 1", "sub",
				"pop temp 0", "push temp 0", "if-goto LOOP", "goto SKIP", "push constant 99", "pop temp 2",
				"label SKIP", "push temp 1"));
			short[] ram = Run("Loop.asm");
			// temp 0 and temp 1 sit at 5 and 6. The loop adds 5+4+3+2+1=15 while temp 0 counts
			// down to 0, and goto SKIP leaves temp 2, at 7, as 0.
			Assert.Equal(new short[] { 257, 0, 15, 0 }, new[] { ram[0], ram[5], ram[6], ram[7] });
			Assert.Equal(15, ram[256]);
		}

		[Fact]
		public void FullInitCallsSysInitAndRecursionReturns() {
			Translate("Rec.vm\nN\nY\n300\n", "Rec.vm", string.Join("\n",
				"function Sys.init 0", "push constant 5", "call Main.sum 1", "label END", "goto END",
				"function Main.sum 1", "push argument 0", "pop local 0", "push local 0", "if-goto REC",
				"push constant 0", "return", "label REC", "push local 0", "push constant 1", "sub",
				"call Main.sum 1", "push local 0", "add", "return"));
			short[] ram = Run("Rec.asm");
			// Sys.init's frame starts at 300 with LCL..THAT saved as -1; its result lands at 305.
			Assert.Equal(new short[] { -1, -1, -1, -1, 15 }, ram[301..306]);
			Assert.Equal(306, ram[0]);
		}

		[Fact]
		public void FolderKeepsEachFilesStaticsApart() {
			Translate("Prog\nN\nY\n\n", "Prog/Sys.vm", string.Join("\n",
				"function Sys.init 0", "push constant 5", "pop static 0", "push constant 7",
				"call Counter.twice 1", "push static 0", "label END", "goto END"),
				"Prog/Counter.vm", string.Join("\n",
				"function Counter.twice 0", "push argument 0", "pop static 0", "push static 0",
				"push static 0", "add", "return"));
			short[] ram = Run("Prog.asm");
			// Counter.twice returns 7+7=14 from its own static 0. The 5 after it shows that Sys's
			// static 0 kept its value.
			Assert.Equal(new short[] { 14, 5 }, ram[261..263]);
			Assert.Contains("@Sys.0", Read("Prog.asm"));
		}

		[Fact]
		public void DebugAnswerDecidesTheLineComments() {
			Translate("D.vm\nY\nN\n\n", "D.vm", "push constant 1\nneg");
			Assert.Contains("// Line 2: neg", Read("D.asm"));
			Translate("D.vm\nN\nN\n\n", "D.vm", "push constant 1\nneg");
			Assert.DoesNotContain("//", Read("D.asm"));
		}

		[Fact]
		public void IllegalLinesAreLoggedAndTheRestTranslated() {
			Translate("Err.vm\nN\nN\n\n", "Err.vm", string.Join("\n",
				"push constant 1", "pop constant 1", "push nowhere 0", "label 9x", "function 1bad 0",
				"push constant 2", "add"));
			Assert.Equal(new[] {
				"Line No: 2, illegal pop: constant is not a valid segment",
				"Line No: 3, illegal push: nowhere is not a valid segment",
				"Line No: 4, illegal label: 9x",
				"Line No: 5, illegal function name: 1bad" }, File.ReadAllLines(Path.Combine(dir, "VMError.log")));
			// The illegal lines are dropped, so only 1 and 2 are pushed, and add leaves 3.
			Assert.Equal(3, Run("Err.asm")[256]);
		}

		[Fact]
		public void FolderLogsEachFilesLinesFromOne() {
			// Line numbers restart at 1 in each file, as B.vm's error on its first line shows. The
			// extra blank answer follows those of the single-file tests.
			Translate("Two\nN\nN\n\n\n", "Two/A.vm", "push constant 1\npop constant 2", "Two/B.vm", "push zero 3");
			Assert.Equal(0, exitCode);
			string log = Read("VMError.log");
			Assert.Contains("Line No: 2, illegal pop: constant is not a valid segment", log);
			Assert.Contains("Line No: 1, illegal push: zero is not a valid segment", log);
		}

		[Fact]
		public void UnknownPathIsRefused() {
			// No files are written here, so the path names nothing on disk.
			Translate("nothere\nN\nN\n");
			Assert.Contains("nothere is not a valid file or directory.", output);
			Assert.NotEqual(0, exitCode);
		}
	}
}
