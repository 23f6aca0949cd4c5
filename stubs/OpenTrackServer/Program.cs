// A stand-in for the Open Track server (see StubServer.cs): start it, then point the app at it.
using OpenTrack.Stubs;

var app = StubServer.Build(args);
Console.WriteLine($"Open Track stand-in server; the member's personal API key: {app.Services.GetRequiredService<StubData>().PersonalKey}");
app.Run();
