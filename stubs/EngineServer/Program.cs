// Starts the licence-server stand-in and prints its address, the value for OPENFM_ENGINE_URL;
// it serves until the process is stopped.
using OpenFM.Stubs;

using var server = new EngineServer();
Console.WriteLine(server.Url);
Thread.Sleep(Timeout.Infinite);
