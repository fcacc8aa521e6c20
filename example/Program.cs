// Starts the host in the working folder and feeds it the player's actions, one a line.
using var host = new Example.Host();
string line;
while ((line = System.Console.ReadLine()) != null && host.Run(line)) { }
