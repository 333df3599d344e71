// Example host entry: dotnet run --project example -- example/player1 [example/player2]
// One folder per player, each holding that player's alranix.repo.walkietalkies.cfg. Commands are
// read from standard input, one a line.
using System;

if (args.Length < 1 || args.Length > 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <player1 folder> [<player2 folder>]");
    return 1;
}

var room = new Room(AppContext.BaseDirectory, args);
Console.Write(room.Command("wait 0.02"));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Console.WriteLine("> " + line);
    Console.Write(room.Command(line));
}

Console.Write(room.Quit());
return 0;
