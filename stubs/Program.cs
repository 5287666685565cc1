// Stand-ins for the servers the relay talks to, one a process, named by the first argument:
//   dotnet Stubs.dll bridge|tautulli|plex|roku --urls http://127.0.0.1:PORT [--data FILE]
// Each answers from the data file (read again on every request) and the request.
using System.Text.Json.Nodes;
using Stubs;

var builder = WebApplication.CreateBuilder(args[1..]);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var path = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
JsonNode Data() => JsonNode.Parse(File.ReadAllText(path))!;

switch (args[0])
{
    case "bridge": Bridge.Map(app, Data, () => File.GetLastWriteTimeUtc(path)); break;
    case "tautulli": Tautulli.Map(app, Data); break;
    case "plex": Plex.Map(app, Data); break;
    case "roku": Roku.Map(app); break;
    default: throw new ArgumentException("unknown stand-in " + args[0]);
}
app.Run();
