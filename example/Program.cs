// Plays the scenario named on the command line, or the one on standard input.
using System;
using System.IO;
using BeltaLin.Example;

Level.Start(Console.Out).Run(args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd());
