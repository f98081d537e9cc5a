// Stand-in for an Exchange server's EWS endpoint, not an Exchange server: it listens on
// 127.0.0.1, accepts one account through Basic authentication and answers GetFolder and
// CreateItem, delivering each created message into a mailbox folder on disk.
//
//   dotnet run --project stubs/EwsServer -- PORT USER DOMAIN PASSWORD ADDRESS MAILBOX-FOLDER
//
// MailSettings.EwsUrl then points at http://127.0.0.1:PORT/EWS/Exchange.asmx.
using EwsServer;

if (args.Length != 6 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: EwsServer PORT USER DOMAIN PASSWORD ADDRESS MAILBOX-FOLDER");
    return 2;
}

using var server = new EwsStandIn(port, new EwsAccount(args[1], args[2], args[3], args[4]), args[5]);
server.Start();
Console.WriteLine($"EWS stand-in listening on {server.Url}, delivering into {Path.GetFullPath(args[5])}");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
