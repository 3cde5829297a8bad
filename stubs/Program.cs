// Part of the in-memory stand-in for the Synenor messaging server, used for local runs and tests.
using Synenor.Stubs;

StubServer.Build(args).Run();
