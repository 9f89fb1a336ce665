/*
 * Starts the till: picks the data folder, points the log at it, opens the store and creates the
 * shared objects that LocalApi and the workers read, then serves the API on localhost and runs the
 * sync loop until the app stops.
 */
namespace SybeNix;

public static class Program
{
    public static LocalStore Store = null!;
    public static ServerClient Server = null!;
    public static SyncWorker Sync = null!;
    public static Updater Update = null!;
    /// <summary>
    /// The per-user local application data folder + SybeNix, unless the DataDir setting names
    /// another.
    /// </summary>
    public static string DataDir = "";

    public static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        DataDir = builder.Configuration["DataDir"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeNix");
        Directory.CreateDirectory(DataDir);
        Log.Path = Path.Combine(DataDir, "sybenix.log");
        Log.Write("start " + ServerClient.AppVersion);

        Store = new LocalStore(Path.Combine(DataDir, "sybenix.db"));
        Server = new ServerClient(Store);
        Sync = new SyncWorker(Store, Server);
        Update = new Updater(Store);

        // Localhost only; --urls replaces the default port.
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:5080");
        WebApplication app = builder.Build();
        LocalApi.Map(app);

        _ = Task.Run(() => Sync.Run(app.Lifetime.ApplicationStopping));
        app.Run();
        Store.Dispose();
    }
}
