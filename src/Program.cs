/*
 * Runs the translator from the console. It asks for a .vm file or a directory, whether to add
 * debug comments, and whether to emit full bootstrap code with a chosen initial SP, and stores the
 * answers in static fields that VirtualMachine reads. It opens one .asm writer before creating the
 * single VirtualMachine, because the constructor copies that writer. WriteInit puts the bootstrap
 * ahead of every file, and shortFileName is set before each file is translated.
 */
using System;
using System.IO;

namespace csvm1
{
	/// <summary>
	/// Console entry point of the translator.
	/// </summary>
	class Program
	{
		public static bool	fullInit	= false;
		public static string Initial_SP		= "256";
		private const string DEFAULT_SP		= "256";
		public static bool	printDebug	= false;
		public static string	shortFileName = null;
		public static VirtualMachine vm = null;
		public static StreamWriter	progOutFile;
		
		static void Main(string[] args)
		{
			Console.WriteLine("Enter input 'filename.vm' or 'directory_name' (No .vm extension in this case):");
			string ret = Console.ReadLine();
			Console.WriteLine("Do you want debug information in the asm file? [Y/N]:");
			string sdebug = Console.ReadLine();
			// Only these five spellings count as yes; any other answer leaves the flag false.
			if (sdebug == "Y" || sdebug == "y" || sdebug == "YES" || sdebug == "Yes" || sdebug == "yes")
				printDebug = true;
			Console.WriteLine("Do you want to initialize LCL, ARG, THIS and THAT to -1, and call Sys.init? [Y/N]:");
			string sincall = Console.ReadLine();
			if (sincall == "Y" || sincall == "y" || sincall == "YES" || sincall == "Yes" || sincall == "yes") {
				fullInit = true;
				Console.WriteLine("Initalizing SP; Hit return for default value");
				Console.WriteLine("Initial SP [256]:");
				Initial_SP = Console.ReadLine();
				// An empty answer keeps the default of 256.
				if (Initial_SP == "")
					Initial_SP = DEFAULT_SP;
			}
			if (File.Exists(ret)) {
				int pos = ret.LastIndexOfAny(new char[] {'\\', '/'});
				// Drops the folder part and the last three characters (.vm): for "dir/Foo.vm", pos
				// is 3 and Substring(4, 3) gives "Foo".
				shortFileName = ret.Substring(pos+1,ret.Length-pos-4);
				progOutFile = new StreamWriter(shortFileName + ".asm");
				vm = new VirtualMachine();
				vm.WriteInit();
				ProcessFile(ret);
				progOutFile.Close();
			} else if (Directory.Exists(ret)) {
				// Trailing separators are trimmed first, so "progs/Test/" yields "Test.asm".
				int pos = ret.TrimEnd('\\', '/').LastIndexOfAny(new char[] {'\\', '/'});
				progOutFile = new StreamWriter(ret.TrimEnd('\\', '/').Substring(pos+1) + ".asm");
				vm = new VirtualMachine();
				vm.WriteInit();
				string[] fileArray = Directory.GetFiles(ret, "*.vm", SearchOption.TopDirectoryOnly);
				foreach (string file in fileArray) {
					int i = file.LastIndexOfAny(new char[] {'\\', '/'});
					if (i < 0)
						shortFileName = file.Substring(0,file.Length-3);
					else
						shortFileName = file.Substring(i+1,file.Length-i-4);
					ProcessFile(file);
				}
				progOutFile.Close();
			} else {
				Console.WriteLine("{0} is not a valid file or directory.", ret);
				Environment.Exit(-1);
			}
			// The error log is shared by all files, so it is closed once after the last one.
			VirtualMachine.errorFile.Close();
		}

		static void ProcessFile(string file) {
			Console.WriteLine("Processing file: {0}", file);

			vm.vmTranslate(file);

			Console.WriteLine("Press return to exit\n");
			Console.ReadLine();
		}
	}
}
