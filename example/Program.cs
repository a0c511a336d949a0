/*
 * Parses the single A2L path given, printing each parser message as it arrives, then prints a
 * fixed-width table of the project's measurements and characteristics. Exits with 2 on wrong
 * usage, 1 when no project was built or the parse reported failure, else 0.
 */
using System;
using bravelia.ASAP2;

namespace bravelia.Example
{
	/// <summary>
	/// Parses the A2L file given as argument and lists its measurements and characteristics.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: mono asap2if.Example.exe <file.a2l>");
				return 2;
			}

			var parser = new A2LParser { LogUnsupportedNodes = true };
			// Subscribed before parse so messages raised while parsing are printed.
			parser.ParserMessage += (sender, e) => Console.WriteLine($"{e.Type}: {e.Message}");
			bool ok = parser.parse(args[0]);
			// A failed parse that still built a project prints the table and signals failure only
			// through the exit code.
			if (parser.Project == null)
				return 1;

			Console.WriteLine($"{"Type",-15}{"Name",-24}{"Address",-12}{"Size",6}  Conversion");
			foreach (A2LMEASUREMENT m in parser.Project.MeasDict.Values)
				print("MEASUREMENT", m);
			foreach (A2LRECORD_LAYOUT_REF c in parser.Project.CharDict.Values)
			{
				// CharDict may hold other record-layout nodes; only characteristics are listed.
				if (c is A2LCHARACTERISTIC)
					print("CHARACTERISTIC", c);
			}
			return ok ? 0 : 1;
		}

		static void print(string type, A2LCONVERSION_REF node)
		{
			// The "0x" prefix plus a 10-wide hex field fills the 12-wide Address header column.
			Console.WriteLine($"{type,-15}{node.Name,-24}0x{node.Address,-10:X}{node.getMemorySize(),6}  {node.Conversion}");
		}
	}
}
