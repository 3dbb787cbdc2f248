/*
 * Translates stack-machine commands, one text line at a time, into assembly lines written to a
 * shared output writer. vmTranslate reads each line and parseLine splits it into the command, arg1
 * and arg2 fields. A switch then hands off to a Write method, which reads those fields directly
 * and emits instructions; errors go to a static log. One instance serves the whole run, so its
 * label counter keeps generated labels unique across files. Program.progOutFile must be open
 * before construction, and WriteInit must run before the first vmTranslate.
 */
using System;
using System.IO;

namespace csvm1
{
	/// <summary>
	/// Translates virtual machine commands into assembly.
	/// </summary>
	class VirtualMachine
	{
		private const int		POINTER_BASE		= 3;
		private const int		TEMP_BASE			= 5;
		private const string	errorFileName		= "VMError.log";
		private enum	VM_CommandType	{
			VM_NO_COMMAND, C_ARITHMETIC, C_PUSH, C_POP,
			C_LABEL, C_GOTO, C_IF, C_FUNCTION, C_RETURN, C_CALL
		};

		private int			lineNo;
		
		/// <summary>
		/// Raw text of the current line; command, arg1 and arg2 hold its parsed parts. The Write
		/// methods read these fields instead of taking parameters.
		/// </summary>
		private string		line;
		private string		arg1;
		private string		arg2;
		private string		command;
		/// <summary>
		/// Name from the last function command with a valid name; while it is null, labels are
		/// scoped by the file name instead.
		/// </summary>
		private string		functionName;
		private VM_CommandType	commandType;

		/// <summary>
		/// Starts at zero and is never reset, so NextLabel returns _1, _2 and so on, unique for the
		/// whole run.
		/// </summary>
		private int			labelNumber;

		/// <summary>
		/// Constructor.  Initializes the class.
		/// </summary>
		public VirtualMachine()
		{
			lineNo			= 0;
			line			= null;
			arg1			= null;
			arg2			= null;
			command			= null;
			functionName	= null;
			commandType		= VM_CommandType.VM_NO_COMMAND;
			// outFile is static and copied from Program here, so that writer must already be open.
			outFile			= Program.progOutFile;
		}

		/***************************** exported functions **************************/
		/// <summary>
		/// Writes the initialization of the program to its output file
		/// </summary>
		public void WriteInit() {
			if (Program.printDebug)
				outFile.WriteLine("// Performing system initialization");
			if (Program.printDebug)
				outFile.WriteLine("// Initialize the stack pointer to " + Program.Initial_SP);
			outFile.WriteLine("@" + Program.Initial_SP);
			outFile.WriteLine("D=A");
			outFile.WriteLine("@SP");
			outFile.WriteLine("M=D");

			if (Program.fullInit) {
				if (Program.printDebug)
					outFile.WriteLine("// Set LCL, ARG, THIS, and THAT to -1");
				// A still holds SP's address from @SP, and each step moves to the next cell. This
				// relies on LCL, ARG, THIS and THAT occupying the four addresses right after SP.
				outFile.WriteLine("A=A+1");
				outFile.WriteLine("M=-1");
				outFile.WriteLine("A=A+1");
				outFile.WriteLine("M=-1");
				outFile.WriteLine("A=A+1");
				outFile.WriteLine("M=-1");
				outFile.WriteLine("A=A+1");
				outFile.WriteLine("M=-1");
				if (Program.printDebug)
					outFile.WriteLine("// Call Sys.init");
				// WriteCall takes its target and argument count from arg1 and arg2, so setting
				// them here calls Sys.init with zero arguments.
				arg1 = "Sys.init";
				arg2 = "0";
				WriteCall();
				if (Program.printDebug)
					outFile.WriteLine("// Loop forever");
				// The label is defined at the jump itself, so if Sys.init returns, execution spins
				// on this one instruction.
				string label = NextLabel();
				outFile.WriteLine("@" + label);
				outFile.WriteLine("(" + label + ")");
				outFile.WriteLine("0;JMP");
			}
				

		}

		/// <summary>
		/// Translates a single file from .vm to .asm
		/// </summary>
		public void vmTranslate(string inFileName) {
			file = new StreamReader(inFileName);
			
			// Read once per file; it prefixes static symbols and labels written outside any
			// function.
			string shortFileName = Program.shortFileName;
			
			arg1 = null;
			arg2 = null;
			// Each file's lines count from 1 in the debug comments and the error log.
			lineNo = 0;

			if (Program.printDebug)
				outFile.WriteLine("// Processing file {0}; short file name = {1}", inFileName,shortFileName);

			while ((line = file.ReadLine()) != null)  {
				lineNo++;
				if (Program.printDebug)
					outFile.WriteLine("// Line {0}: {1}", lineNo, line);
				parseLine();

				if (line != "" && Program.printDebug) {
					if ((line[0] != '/' || line[1] != '/'))
						outFile.WriteLine("// Line {0}: command = {1}, arg1 = {2}, arg2 = {3}",
							lineNo, command, arg1, arg2);
				} // end of debug print of parsing command

				// write translation
				switch (commandType) {
					case VM_CommandType.C_ARITHMETIC:
						writeArithmetic();
						break;
					case VM_CommandType.C_PUSH:
						WritePushPop(shortFileName);
						break;
					case VM_CommandType.C_POP:
						WritePushPop(shortFileName);
						break;
					case VM_CommandType.C_LABEL:
						WriteLabel(shortFileName);
						break;
					case VM_CommandType.C_GOTO:
						WriteGoto(shortFileName);
						break;
					case VM_CommandType.C_IF:
						WriteIf(shortFileName);
						break;
					case VM_CommandType.C_FUNCTION:
						// Cleared first, so if WriteFunction rejects the name, later labels fall
						// back to file scoping rather than to the previous function.
						functionName = null;
						WriteFunction();
						break;
					case VM_CommandType.C_RETURN:
						WriteReturn();
						break;
					case VM_CommandType.C_CALL:
						WriteCall();
						break;
					case VM_CommandType.VM_NO_COMMAND:
						break;
					default:
						errorFile.WriteLine("Line No: {0}, illegal (or not implemented) command: {1}",
							lineNo, command);
						break;
				}
			} // end of reading file

			file.Close();
		}

		/***************************** private functions **************************/
		/// <summary>
		/// Parses the current line
		/// </summary>
		private void parseLine() {

			// Every field is reset, so a blank, comment or unknown line carries no arguments over
			// from the line before.
			commandType	= VM_CommandType.VM_NO_COMMAND;
			command		= null;
			arg1		= null;
			arg2		= null;
			int i = 0;

			if (line != "") {
				while (i < line.Length && Char.IsWhiteSpace(line,i))
					i++;
				if (i == line.Length)
					return;
				// Any line whose first non-blank character is '/' yields no command.
				if (line[i] == '/') {
					if (i == line.Length - 2)
						return;
					else if (line[i+1] == '/')
						return;
					return;
				}

				// The command runs to the next space or to the end of the line, and only the space
				// character separates tokens. For "push constant 7", command is "push" and i ends
				// at 4, on the space.
				if (line.IndexOf(' ',i) > 0)
					command = line.Substring(i,line.IndexOf(' ',i) - i);
				else
					command = line.Substring(i);
				i += command.Length;

				switch (command) {
					// arithmetic commands
					case "add":
					case "sub":
					case "neg":
					case "eq":
					case "gt":
					case "lt":
					case "and":
					case "or":
					case "not":
						commandType	= VM_CommandType.C_ARITHMETIC;
						arg1		= command;
						break;
					case "push":
						commandType = VM_CommandType.C_PUSH;
						Parse2Args(i);
						break;
					case "pop":
						commandType = VM_CommandType.C_POP;
						Parse2Args(i);
						break;
					case "label":
						commandType = VM_CommandType.C_LABEL;
						Parse1Arg(i);
						break;	
					case "goto":
						commandType	= VM_CommandType.C_GOTO;
						Parse1Arg(i);
						break;
					case "if-goto":
						commandType	= VM_CommandType.C_IF;
						Parse1Arg(i);
						break;
					case "function":
						commandType	= VM_CommandType.C_FUNCTION;
						Parse2Args(i);
						break;
					case "return":
						commandType	= VM_CommandType.C_RETURN;
						break;
					case "call":
						commandType	= VM_CommandType.C_CALL;
						Parse2Args(i);
						break;
					// Unknown words are not logged; the line is simply skipped.
					default:
						commandType	= VM_CommandType.VM_NO_COMMAND;
						break;
				} // end of switch command
			} // end of not a blank line
		} // end of Method parseLine

		// write arithmetic-logic command
		private void writeArithmetic() {
			switch (command) {
				case "add":
					// WritePopD leaves A on the popped cell with the top value in D. A=A-1 then
					// reaches the first operand, which is replaced in place, so the stack shrinks
					// by one. For a stack ending x, y, sub gives x - y.
					WritePopD();
					outFile.WriteLine("A=A-1");
					outFile.WriteLine("M=M+D");
					break;
				case "sub":
					WritePopD();
					outFile.WriteLine("A=A-1");
					outFile.WriteLine("M=M-D");
					break;
				case "neg":
					outFile.WriteLine("@SP");
					// Unary operations rewrite the top cell in place and leave SP unchanged.
					outFile.WriteLine("A=M-1");
					outFile.WriteLine("M=-M");
					break;
				case "eq":
					WriteCompare("JEQ");
					break;
				case "gt":
					WriteCompare("JGT");
					break;
				case "lt":
					WriteCompare("JLT");
					break;
				case "and":
					WritePopD();
					outFile.WriteLine("A=A-1");
					outFile.WriteLine("M=M&D");
					break;
				case "or":
					WritePopD();
					outFile.WriteLine("A=A-1");
					outFile.WriteLine("M=M|D");
					break;
				case "not":
					outFile.WriteLine("@SP");
					outFile.WriteLine("A=M-1");
					outFile.WriteLine("M=!M");
					break;
				default:
					errorFile.WriteLine("Line No: {0}, illegal arithmetic command: {1}", lineNo, command);
					break;
			}
		} // end of Method writeArithmetic

		// write push,pop commands
		private void WritePushPop(string filename) {
			if (command == "push") {
				switch (arg1) {
					case "constant":
						outFile.WriteLine("@{0}",arg2);
						outFile.WriteLine("D=A");
						WritePushD();
						break;
					case "argument":
						WriteSegAddToD("ARG");
						outFile.WriteLine("A=D");
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					case "local":
						WriteSegAddToD("LCL");
						outFile.WriteLine("A=D");
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					case "static":
						// Static variables become symbols named after the file, so index 3 in
						// Foo.vm is Foo.3 and files do not share them.
						outFile.WriteLine("@" + filename + "." + arg2);
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					case "this":
						WriteSegAddToD("THIS");
						outFile.WriteLine("A=D");
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					case "that":
						WriteSegAddToD("THAT");
						outFile.WriteLine("A=D");
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					case "pointer":
							outFile.WriteLine("@{0}",(int.Parse(arg2)+POINTER_BASE).ToString());
							outFile.WriteLine("D=M");
							WritePushD();
						break;			
					case "temp":
						outFile.WriteLine("@{0}",(int.Parse(arg2)+TEMP_BASE).ToString());
						outFile.WriteLine("D=M");
						WritePushD();
						break;			
					default:
						errorFile.WriteLine("Line No: {0}, illegal push: {1} is not a valid segment",
							lineNo, arg1);
						break;
				}
			} else if (command == "pop") {
				switch (arg1) {
					case "argument":
						// The target address is computed before popping because WritePopD
						// overwrites D; R15 holds it until the value is stored.
						WriteSegAddToD("ARG");
						outFile.WriteLine("@R15");
						outFile.WriteLine("M=D");
						WritePopD();
						outFile.WriteLine("@R15");
						outFile.WriteLine("A=M");
						outFile.WriteLine("M=D");
						break;
					case "static":
						WritePopD();
						outFile.WriteLine("@" + filename + "." + arg2);
						outFile.WriteLine("M=D");
						break;
					case "local":
						WriteSegAddToD("LCL");
						outFile.WriteLine("@R15");
						outFile.WriteLine("M=D");
						WritePopD();
						outFile.WriteLine("@R15");
						outFile.WriteLine("A=M");
						outFile.WriteLine("M=D");
						break;
					case "this":
						WriteSegAddToD("THIS");
						outFile.WriteLine("@R15");
						outFile.WriteLine("M=D");
						WritePopD();
						outFile.WriteLine("@R15");
						outFile.WriteLine("A=M");
						outFile.WriteLine("M=D");
						break;
					case "that":
						WriteSegAddToD("THAT");
						outFile.WriteLine("@R15");
						outFile.WriteLine("M=D");
						WritePopD();
						outFile.WriteLine("@R15");
						outFile.WriteLine("A=M");
						outFile.WriteLine("M=D");
						break;
					case "pointer":
						WritePopD();
						outFile.WriteLine("@{0}",(int.Parse(arg2)+POINTER_BASE).ToString());
						outFile.WriteLine("M=D");
						break;
					case "temp":
						WritePopD();
						outFile.WriteLine("@{0}",(int.Parse(arg2)+TEMP_BASE).ToString());
						outFile.WriteLine("M=D");
						break;
					// Constant has no storage, so a pop to it is logged as an error, the same as
					// an unknown segment.
					case "constant":
					default:
						errorFile.WriteLine("Line No: {0}, illegal pop: {1} is not a valid segment",
							lineNo, arg1);
						break;
				}
			} else {
				errorFile.WriteLine("Line No: {0}, illegal push/pop command: {1}",
					lineNo, command);
			}
		} // end of Method push,pop commands

		// write label command
		private void WriteLabel(string filename) {
			// Inside a function the label becomes function$label, and outside one it becomes
			// file$$label. WriteGoto and WriteIf build the same names so their jumps find these
			// targets.
			if (isValidLabel(arg1)) {
					if (functionName == null)
						outFile.WriteLine("(" + filename + "$$" + arg1 + ")");
					else
						outFile.WriteLine("(" + functionName + "$" + arg1 + ")");
			} else {
				errorFile.WriteLine("Line No: {0}, illegal label: {1}",
					lineNo, arg1);
			}
		} // end of Method label command

		// write goto command
		private void WriteGoto(string filename) {
			if (functionName == null)
				outFile.WriteLine("@" + filename + "$$" + arg1);
			else
				outFile.WriteLine("@" + functionName + "$" + arg1);
			outFile.WriteLine("0;JMP");
		} // end of Method WriteGoto

		// write if command
		private void WriteIf(string filename) {
			// Pops the condition and jumps when it is nonzero, so any nonzero value counts as
			// true, not only -1.
			WritePopD();
			if (functionName == null)
				outFile.WriteLine("@" + filename + "$$" + arg1);
			else
				outFile.WriteLine("@" + functionName + "$" + arg1);
			outFile.WriteLine("D;JNE");
		} // end of Method WriteIf

		// write a function
		private void WriteFunction() {
			if (isValidLabel(arg1)) {
				functionName = arg1;
				outFile.WriteLine("({0})",arg1);
				// The loop body always runs once, so a count of zero skips it. D counts up from
				// -n: for n = 2, D goes from -2 to -1 (loop again) to 0 (stop), pushing two zeros.
				if (int.Parse(arg2) != 0) {
					string lab = NextLabel();
					outFile.WriteLine("@{0}",arg2);
					outFile.WriteLine("D=-A");
					outFile.WriteLine("({0})",lab);
					outFile.WriteLine("@SP");
					outFile.WriteLine("AM=M+1");
					outFile.WriteLine("A=A-1");
					outFile.WriteLine("M=0");
					outFile.WriteLine("@{0}",lab);
					outFile.WriteLine("D=D+1;JLT");
				}
			} else
				errorFile.WriteLine("Line No: {0}, illegal function name: {1}",
					lineNo, arg1);
		} // end of Method function

		private void WriteCall() {
			// Target and argument count go into R15 and R14 because D is reused. The call pushes
			// the return label and the caller's LCL, ARG, THIS and THAT, then sets LCL = SP and
			// ARG = SP - nArgs - 5. For example, two arguments at 298 and 299 leave SP at 305, so
			// ARG is 298.
			string lab = NextLabel();
			outFile.WriteLine("@" + arg1);
			outFile.WriteLine("D=A");
			outFile.WriteLine("@R15");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@" + arg2);
			outFile.WriteLine("D=A");
			outFile.WriteLine("@R14");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@" + lab);
			outFile.WriteLine("D=A");
			WritePushD();
			WritePushMem("LCL");
			WritePushMem("ARG");
			WritePushMem("THIS");
			WritePushMem("THAT");
			outFile.WriteLine("@SP");
			outFile.WriteLine("D=M");
			outFile.WriteLine("@LCL");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@R14");
			outFile.WriteLine("D=D-M");
			outFile.WriteLine("@5");
			outFile.WriteLine("D=D-A");
			outFile.WriteLine("@ARG");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@R15");
			outFile.WriteLine("A=M");
			outFile.WriteLine("0;JMP");
			outFile.WriteLine("(" + lab + ")");
		} // end of Method call function

		private void WriteReturn() {
			// The return address at LCL - 5 is saved in R14 first. With zero arguments ARG points
			// at that very cell, so storing the return value would overwrite it.
			outFile.WriteLine("@LCL");
			outFile.WriteLine("D=M");
			outFile.WriteLine("@5");
			outFile.WriteLine("A=D-A");
			outFile.WriteLine("D=M");
			outFile.WriteLine("@R14");
			outFile.WriteLine("M=D");
			WritePopD();
			outFile.WriteLine("@ARG");
			outFile.WriteLine("A=M");
			outFile.WriteLine("M=D");
			// The caller's new stack top is just past the return value, so ARG + 1 goes to R15
			// before ARG is restored below.
			outFile.WriteLine("D=A+1");
			outFile.WriteLine("@R15");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@LCL");
			outFile.WriteLine("D=M");
			outFile.WriteLine("@SP");
			outFile.WriteLine("M=D");
			// With SP at LCL, the top of the saved frame, these pops restore the four pointers in
			// the reverse of WriteCall's push order.
			WritePopMem("THAT");
			WritePopMem("THIS");
			WritePopMem("ARG");
			WritePopMem("LCL");
			outFile.WriteLine("@R15");
			outFile.WriteLine("D=M");
			outFile.WriteLine("@SP");
			outFile.WriteLine("M=D");
			// R14 holds the return address saved above.
			outFile.WriteLine("@R14");
			outFile.WriteLine("A=M");
			outFile.WriteLine("0;JMP");

		} // end of Method return

		private void WritePopD() {
			outFile.WriteLine("@SP");
			// Decrements SP and leaves A on the popped cell, which the binary operations use to
			// reach the cell below.
			outFile.WriteLine("AM=M-1");
			outFile.WriteLine("D=M");
		} // end of Method WritePopD

		private void WritePushD() {
			outFile.WriteLine("@SP");
			outFile.WriteLine("A=M");
			outFile.WriteLine("M=D");
			outFile.WriteLine("@SP");
			outFile.WriteLine("M=M+1");
		} // end of Method WritePushD

		private void WriteCompare(string jumpType) {
			// Reads the top two cells without moving SP and computes D = x - y, so gt is true when
			// x - y > 0. True gives -1 and false gives 0. The result replaces x, and SP drops by
			// one.
			string Ltrue  = NextLabel();
			string Lfalse = NextLabel();
			outFile.WriteLine("@SP");
			outFile.WriteLine("A=M-1");
			outFile.WriteLine("A=A-1");
			outFile.WriteLine("D=M");
			outFile.WriteLine("A=A+1");
			outFile.WriteLine("D=D-M");
			outFile.WriteLine("@{0}",Ltrue);
			outFile.WriteLine("D;{0}",jumpType);
			outFile.WriteLine("@{0}",Lfalse);
			outFile.WriteLine("D=0;JMP");
			outFile.WriteLine("({0})",Ltrue);
			outFile.WriteLine("D=-1");
			outFile.WriteLine("({0})",Lfalse);
			outFile.WriteLine("@SP");
			outFile.WriteLine("AM=M-1");
			outFile.WriteLine("A=A-1");
			outFile.WriteLine("M=D");
		} // end of Writecompare

		private void WritePushMem(string addr) {
			// Pushes the value stored in the named cell, not its address; WritePopMem is the
			// inverse.
			outFile.WriteLine("@" + addr);
			outFile.WriteLine("D=M");
			WritePushD();
		}

		private void WritePopMem(string addr) {
			WritePopD();
			outFile.WriteLine("@" + addr);
			outFile.WriteLine("M=D");
		} // end of Method WritePopMem

		private void Parse2Args(int i) {
			i++;
			arg1 = line.Substring(i,line.IndexOf(' ',i) - i);
			i += (arg1.Length + 1);
			if (line.IndexOf(' ',i) < 0)
				arg2 = line.Substring(i);
			else
				arg2 = line.Substring(i,line.IndexOf(' ',i) - i);
		} // end of Method Parse2Args

		private void Parse1Arg(int i) {
			i++;
			if (line.IndexOf(' ',i) < 0)
				arg1 = line.Substring(i);
			else
				arg1 = line.Substring(i,line.IndexOf(' ',i) - i);
		} // end of Method Parse1Arg

		private string NextLabel() {
			labelNumber++;
			return("_" + labelNumber.ToString());
		} // end of Method NextLabel

		private void WriteSegAddToD(string seg) {
			// Leaves D = segment base + index: with LCL holding 300, local 2 gives 302.
			outFile.WriteLine("@"+seg);
			outFile.WriteLine("D=M");
			outFile.WriteLine("@{0}",arg2);
			outFile.WriteLine("D=D+A");
		} // end of Method WriteSegAddToD

		private bool isValidLabel(string str) {
			// Accepts letters, '_', '.' and ':' anywhere, and digits after the first character:
			// "loop1" passes and "1loop" fails. An empty string passes because the loop never
			// runs.
			bool isInitial	= true;
			bool retValue	= true;
			int	 i			= 0;
			int	 strLen		= str.Length;
			while (retValue && (i < strLen)) {
				retValue = false;
				if (!isInitial && str[i] >= '0' && str[i] <= '9') {
					retValue = true;
				} else if (str[i] >= 'A' && str[i] <= 'Z') {
					retValue = true;
				} else if (str[i] >= 'a' && str[i] <= 'z') {
					retValue = true;
				} else if (str[i] == '_' || str[i] == '.' || str[i] == ':') {
					retValue = true;
				} 
				i++;
				isInitial = false;
			}
			return retValue;
		} // end of Method isValidLabel
		// -----------end  of private functions ---------------

		public static StreamWriter	errorFile = new StreamWriter(errorFileName);
		private	static StreamWriter outFile;
		private	StreamReader		file;

	}
}
