/*
 * Starts the client's scene tree with the command-line arguments and runs it, returning its exit
 * code on quit.
 */
using Kingdom.ClientHost;

return ClientHostApp.Run(ClientHostApp.Start(args));
