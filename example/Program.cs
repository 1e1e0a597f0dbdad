using System;
using System.IO;
using Example;

// The start: loads the plug-in, then takes the lines of each file named on the command line and
// then those of standard input, one frame after each.
using var host = new Host();
Console.Write(host.StartLog);
foreach (var file in args) Console.Write(host.RunFile(file));
string line;
while ((line = Console.ReadLine()) != null) Console.Write(host.Run(line));
