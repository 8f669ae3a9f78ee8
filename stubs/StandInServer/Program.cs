// Stand-in: a small local web server that replaces the online services MusicCleaner calls, which
// cannot be reached here. Start it with `dotnet run --project stubs/StandInServer --urls http://127.0.0.1:PORT`
// and point the program at it with the environment variables named in the README.
namespace StandInServer;

public static partial class StandIn
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>Builds the server with every stand-in endpoint mapped; tests start it in-process.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        MapOnlineLookups(app);
        MapLicensing(app);
        return app;
    }

    static partial void MapOnlineLookups(WebApplication app);

    static partial void MapLicensing(WebApplication app);
}
