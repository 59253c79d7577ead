// A plain stand-in of the game's server, written for this project.
using Kingdom.GameServer;

GameServerApp.Create(args).Run();
