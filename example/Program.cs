// Runs the example: commands from the file given, or from standard input, one a line.
using System;
using System.IO;

var host = new Host();
var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
    host.Run(line);
