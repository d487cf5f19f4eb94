// Plays the scenario named on the command line, or the one on standard input; a second argument names the
// settings folder, a fresh temporary one by default.
using System;
using System.IO;
using BeltaLin.Example;

Level.Start(Console.Out, args.Length > 1 ? args[1] : null).Run(args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd());
