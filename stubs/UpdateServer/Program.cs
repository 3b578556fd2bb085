// Stand-in for the MelbeDor update server, which cannot be had here.
// Usage: UpdateServer <published launcher folder> <setup program's Settings.json>; it serves that
// launcher, signed with the development key beside this file, on the Settings.json address.
using System.Text.Json;
using MelbeDor.UpdateServer;

var url = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement.GetProperty("ApiBaseUrl").GetString()!;
using var key = UpdateServerStub.DevelopmentKey();
await UpdateServerStub.Create(url, args[0], key).RunAsync();
