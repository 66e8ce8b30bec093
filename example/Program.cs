// The start: loads the plug-in and the stand-in world as the host, then carries out one command a
// line from standard input until it ends (the commands are in the README).
var host = new Host();
string? line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    host.Execute(line);
}
