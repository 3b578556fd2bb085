// Stand-in for the MelbeDor Launcher (MelbeDor.Client), another program not in this repository:
// it only says which version started from which folder, so the setup program can be tried end to end.
var version = typeof(Program).Assembly.GetName().Version?.ToString(3);
Console.WriteLine($"MelbeDor Launcher {version} started from {AppContext.BaseDirectory}");
