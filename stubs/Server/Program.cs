// Stand-in server for sign-in, the CSTA hub and the third-party contact API (see StubServer.cs).
UniConnect.StubServer.StubServer.Create(args).Run();
