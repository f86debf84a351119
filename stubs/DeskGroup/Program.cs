// Stand-in for DeskGroup.exe, the program that the setup installs: it is not part of this project and can't be had here.
System.Console.WriteLine($"Desktop Group started from {System.AppContext.BaseDirectory}");
