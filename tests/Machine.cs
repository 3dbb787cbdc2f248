/*
 * Runs the assembly in two passes: the first strips // comments and blank lines and binds each
 * (label) to the index of the next instruction, and the second steps through the instructions on a
 * 64K-word RAM with A and D registers. An @ symbol that is neither a number nor known becomes a
 * variable, numbered from 16 in the order it is first met.
 */
using System.Collections.Generic;

namespace csvm1.Tests
{
	/// <summary>
	/// Test helper: a small interpreter of the target machine, for only what the translator emits.
	/// </summary>
	static class Machine
	{
		/// <summary>
		/// Runs the assembly from address 0 until it runs past its end or the step count is used
		/// up, and returns the RAM.
		/// </summary>
		public static short[] Run(string asm, params (int Address, short Value)[] preset) {
			// SP..THAT and R0..R15 take the fixed addresses 0..15, so SP and R0 share a cell, as
			// do THAT and R4.
			var symbols = new Dictionary<string, int> { ["SP"] = 0, ["LCL"] = 1, ["ARG"] = 2, ["THIS"] = 3, ["THAT"] = 4 };
			for (int r = 0; r < 16; r++)
				symbols["R" + r] = r;
			var code = new List<string>();
			foreach (string raw in asm.Split('\n')) {
				string line = raw.Split("//")[0].Trim();
				if (line.StartsWith("("))
					symbols[line.Trim('(', ')')] = code.Count;
				else if (line != "")
					code.Add(line);
			}
			var ram = new short[65536];
			foreach (var (address, value) in preset)
				ram[address] = value;
			int next = 16, pc = 0;
			short a = 0, d = 0;
			// The step cap ends programs that stop in an endless goto loop, so their RAM can still
			// be checked.
			for (int step = 0; step < 200000 && pc < code.Count; step++) {
				string ins = code[pc++];
				if (ins[0] == '@') {
					if (!short.TryParse(ins.Substring(1), out a)) {
						if (!symbols.TryGetValue(ins.Substring(1), out int v))
							symbols[ins.Substring(1)] = v = next++;
						a = (short)v;
					}
					continue;
				}
				string[] parts = ins.Split(';');
				string dest = parts[0].Contains('=') ? parts[0].Split('=')[0] : "";
				string comp = parts[0].Split('=')[^1];
				// Val handles only the operands the translator emits: A, D, M or a single digit
				// such as 0 or 1. M indexes RAM with A taken as unsigned, so A = -1 reads cell
				// 65535.
				short Val(char c) => c == 'A' ? a : c == 'D' ? d : c == 'M' ? ram[(ushort)a] : (short)(c - '0');
				short value = (short)(comp.Length == 3 ? comp[1] switch {
						'+' => Val(comp[0]) + Val(comp[2]),
						'-' => Val(comp[0]) - Val(comp[2]),
						'&' => Val(comp[0]) & Val(comp[2]),
						_ => Val(comp[0]) | Val(comp[2]) }
					: comp[0] == '-' ? -Val(comp[1]) : comp[0] == '!' ? ~Val(comp[1]) : Val(comp[0]));
				// The jump goes to the A held before this instruction's dest writes, so AM=M-1;JMP
				// would jump to the old A.
				int target = (ushort)a;
				if (dest.Contains('M'))
					ram[(ushort)a] = value;
				if (dest.Contains('D'))
					d = value;
				if (dest.Contains('A'))
					a = value;
				if (parts.Length > 1 && parts[1] switch {
						"JGT" => value > 0, "JEQ" => value == 0, "JGE" => value >= 0,
						"JLT" => value < 0, "JNE" => value != 0, "JLE" => value <= 0, _ => true })
					pc = target;
			}
			return ram;
		}
	}
}
