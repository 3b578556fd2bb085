// Stand-in for the MelbeDor update server, which cannot be had here.
// Usage: UpdateServer <published launcher folder> <setup program's Settings.json>; it serves that
// launcher, signed with the development key beside this file, on the Settings.json address.
using MelbeDor.UpdateServer;

string url;
using (var settings = File.OpenRead(args[1])) url = UpdateServerStub.ApiBaseUrl(settings);
using var key = UpdateServerStub.DevelopmentKey();
await UpdateServerStub.Create(url, args[0], key).RunAsync();
