// Stand-in for the PelsaLio relay server, which is not part of this code. It keeps enrolled
// devices, one-time tickets and the audit log in memory, and serves the calls and sockets that the
// agent and the operator make (the relay table in the README). Start:
//   dotnet run --project stubs/relay -- --urls http://127.0.0.1:5080 --AdminToken <token>
// It listens only where --urls says; the admin token comes from the configuration key AdminToken.
using PelsaLio.RelayStub;

await Relay.Build(args).RunAsync();
