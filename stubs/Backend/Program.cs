// Stand-in for the game's backend (launcher-api.example), the project's site (site.example) and its skin host
// (lorrino.example): one HTTPS server on 127.0.0.1 for all three names. Every reply is computed from the data file
// (users, profiles and their files, news), which is read again when it changes, and from what requests change
// (tokens, uploaded skins, the queue).
using StandIn.Backend;

var options = StandInOptions.Parse(args);
var app = StandInServer.Build(options, builder => builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(System.Net.IPAddress.Loopback, options.Port,
        listen => listen.UseHttps(Certificates.LoadOrCreate(options.StateFolder)))));
Console.WriteLine($"Stand-in backend on https://127.0.0.1:{options.Port}, certificate {Certificates.PemPath(options.StateFolder)}");
app.Run();
