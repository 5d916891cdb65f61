/*
 * Runs a single-user web host bound to loopback for one profile store directory. If another
 * process already holds that store, it asks the running host for a fresh sign-in link instead. The
 * store path is hashed into an identity that names the host's cookies, its data-protection keys
 * and a per-user named pipe. The first process locks host.lock, migrates and seeds SQLite, starts
 * Kestrel, writes ready.json with its address and pid, and serves the pipe. Later processes read
 * ready.json and call LocalLaunchPipe.Request, and the pipe server mints a one-time token that
 * /local/connect trades for an authentication cookie.
 */
using System.Security.Cryptography;
using System.Text;
using System.Security.Claims;
using CredsBroker.Client;
using GalbeDor;
using GalbeDor.Persistence;
using GalbeDor.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;

WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions(){ Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseStaticWebAssets();
// The data-dir setting overrides the default folder under local application data. GetFullPath
// makes relative paths absolute, so equal stores hash to the same identity.
var dataRoot = Path.GetFullPath(builder.Configuration["data-dir"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Talnodor","Ielts")); Directory.CreateDirectory(dataRoot);
// Upper-casing before hashing maps paths that differ only in letter case to the same
// 12-hex-character identity.
var storeIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataRoot.ToUpperInvariant()))).Substring(0,12);
string readyPath=Path.Combine(dataRoot,"ready.json");
FileStream lease;
// FileShare.None makes this open fail with IOException while another process holds the handle. The
// open handle therefore acts as the single-host lease for the store until the using block below
// ends.
try{ lease=new FileStream(Path.Combine(dataRoot,"host.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
catch(IOException)
{
    // A second launch reuses the running host only once ready.json exists, and that file is
    // written only after Kestrel has started. Otherwise the store is reported as busy or still
    // starting.
    if(File.Exists(readyPath))
    {
        var json=await File.ReadAllTextAsync(readyPath);
        using var ready=System.Text.Json.JsonDocument.Parse(json);string address=ready.RootElement.GetProperty("address").GetString()!;
        if(Uri.TryCreate(address,UriKind.Absolute,out var uri) && uri.Scheme=="http" && uri.Host=="127.0.0.1" && uri.AbsolutePath=="/")
        {
            // The pid from ready.json is checked by the pipe server against its own process id and
            // echoed back, which ties the link to that one host.
            var issued=await LocalLaunchPipe.Request(storeIdentity,address,ready.RootElement.GetProperty("pid").GetInt32());
            if(string.Equals(builder.Configuration["print-bootstrap"],"true",StringComparison.OrdinalIgnoreCase)) Console.WriteLine("IELTS_TEST_BOOTSTRAP:"+GalbeDor.Wire.Encode(new{bootstrap=issued,pid=ready.RootElement.GetProperty("pid").GetInt32()}));
            if(!string.Equals(builder.Configuration["no-browser"],"true",StringComparison.OrdinalIgnoreCase)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(issued){UseShellExecute=true});
            Console.WriteLine("The existing IELTS profile host issued a fresh local sign-in.");return;
        }
    }
    throw new IOException("This profile store is busy or still starting. Try again after its host is ready.");
}
using(lease)
{
    builder.Logging.ClearProviders();
    // Any port setting outside 1024–65535, or a missing one, becomes 0 so Kestrel picks a free
    // port; this is why the real address is read back after start. Cookies are HttpOnly and
    // SameSite Strict, and slide over 12 hours. Unauthenticated calls to protected endpoints get
    // 401 with a message instead of a redirect. A null broker credential becomes
    // InvalidDataException.
    int fixedPort=int.TryParse(builder.Configuration["port"],out int port)&&port>=1024&&port<=65535?port:0;builder.WebHost.ConfigureKestrel(o=>o.Listen(System.Net.IPAddress.Loopback,fixedPort));builder.Services.AddDbContext<IeltsDbContext>(o=>o.UseSqlite(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder{DataSource=Path.Combine(dataRoot,"profiles.sqlite3"),DefaultTimeout=10}.ToString()));builder.Services.AddScoped<IIeltsDataContext>(s=>s.GetRequiredService<IeltsDbContext>()); builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataRoot,"keys"))).SetApplicationName("GalbeDor.Local."+storeIdentity); builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o=>{o.Cookie.Name="GalbeDor.Local."+storeIdentity;o.Cookie.HttpOnly=true;o.Cookie.SameSite=SameSiteMode.Strict;o.ExpireTimeSpan=TimeSpan.FromHours(12);o.SlidingExpiration=true;o.Events.OnRedirectToLogin=c=>{c.Response.StatusCode=401;return c.Response.WriteAsync("Open GalbeDor.exe to start an authenticated local session.");};});builder.Services.AddAuthorization(); builder.Services.AddAntiforgery(o=>{o.HeaderName="X-CSRF-TOKEN";o.Cookie.Name="GalbeDor.Csrf."+storeIdentity;});builder.Services.AddIelts(); builder.Services.AddOptions<IeltsTutorialOptions>().Bind(builder.Configuration.GetSection("Ielts:Tutorials")); Creds.AppId="galbedor"; builder.Services.AddIeltsAi(builder.Configuration,async(reference,ct)=>await Creds.TryGetAsync(reference,1500,ct)??throw new InvalidDataException("The configured credential is unavailable from the broker."));
    var app = builder.Build();
    // Migration and seeding run in a short-lived scope before the server starts, so this scoped
    // context is disposed before any request arrives.
    using(var scope=app.Services.CreateScope()){ await scope.ServiceProvider.GetRequiredService<IeltsDbContext>().Database.MigrateAsync(); await scope.ServiceProvider.GetRequiredService<IeltsService>().SeedContentAsync(SeedCatalogue.Load()); }
    app.Use(async(ctx,next)=>{ if(ctx.Connection.RemoteIpAddress is null || !System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress) || ctx.Request.Host.Host!="127.0.0.1"){ctx.Response.StatusCode=403;return;} ctx.Response.Headers["X-Content-Type-Options"]="nosniff";ctx.Response.Headers["Referrer-Policy"]="no-referrer";ctx.Response.Headers["Cache-Control"]="no-store";ctx.Response.Headers["Content-Security-Policy"]="default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; frame-ancestors 'none'; object-src 'none'; base-uri 'self'"; await next(); }); app.UseStaticFiles(); app.UseAuthentication();app.UseAuthorization();
    // Maps each pending one-time token to its expiry. The connect endpoint and the pipe server's
    // minting both use it, so it must be concurrent.
    var bootstrapTokens=new System.Collections.Concurrent.ConcurrentDictionary<string,DateTimeOffset>();
    string NewBootstrap()
    {
        // Expired entries are swept on each mint, so the cap of 16 counts only live tokens. For
        // example, with 16 unexpired tokens a 17th request throws until one expires or is
        // redeemed.
        foreach(var expired in bootstrapTokens.Where(p=>p.Value<DateTimeOffset.UtcNow)) bootstrapTokens.TryRemove(expired.Key,out _);
        if(bootstrapTokens.Count>=16) throw new IOException("Too many pending local launches. Wait two minutes and try again.");
        // 32 random bytes in hex give a 64-character token that is valid for two minutes.
        string token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); bootstrapTokens[token]=DateTimeOffset.UtcNow.AddMinutes(2); return token;
    }
    // The first token is minted before the server starts so it can appear in the initial browser
    // URL and in ready.json.
    string token=NewBootstrap();
    // The query value k is compared with each pending token by a length check and then a
    // fixed-time comparison. A token counts only if it is found, unexpired and removed by this
    // request, so a second or concurrent use gets 403. Success signs in a local-owner identity and
    // redirects to /ielts.
    app.MapGet("/local/connect",async ctx=>{var supplied=ctx.Request.Query["k"].ToString();var match=bootstrapTokens.FirstOrDefault(p=>supplied.Length==p.Key.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(supplied),Encoding.ASCII.GetBytes(p.Key)));if(match.Key is null || match.Value<DateTimeOffset.UtcNow || !bootstrapTokens.TryRemove(match.Key,out _)){ctx.Response.StatusCode=403;return;}await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,new ClaimsPrincipal(new ClaimsIdentity(new[]{new Claim(ClaimTypes.NameIdentifier,"local-owner"),new Claim("ielts:local-owner","true")},CookieAuthenticationDefaults.AuthenticationScheme)));ctx.Response.Redirect("/ielts");});
    // Shutdown needs the auth cookie and a valid antiforgery token. Stopping is deferred to
    // OnCompleted so the confirmation body reaches the client first.
    app.MapPost("/local/shutdown",async(HttpContext ctx,IAntiforgery csrf)=>{await csrf.ValidateRequestAsync(ctx);ctx.Response.OnCompleted(()=>{app.Lifetime.StopApplication();return Task.CompletedTask;});return Results.Ok(new{message="Your work is saved. You can close this tab."});}).RequireAuthorization(); app.MapGet("/", () => Results.Redirect("/ielts")); app.MapControllers();
    // With a single Listen call there is exactly one bound address. Single() returns it, including
    // the port Kestrel chose when 0 was requested.
    await app.StartAsync(); string address=app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.Single(); string url=address+"/local/connect?k="+token;
    await File.WriteAllTextAsync(readyPath,GalbeDor.Wire.Encode(new{address,url,pid=Environment.ProcessId}));
    // The pipe loop runs in the background until shutdown begins, and each accepted request mints
    // a fresh token through NewBootstrap.
    var launcherLoop=LocalLaunchPipe.Serve(storeIdentity,()=>address+"/local/connect?k="+NewBootstrap(),app.Lifetime.ApplicationStopping);
    if(!string.Equals(builder.Configuration["no-browser"],"true",StringComparison.OrdinalIgnoreCase)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});Console.WriteLine("IELTS is running on loopback. Close it with Shut down in the app, or Ctrl+C.");
    // On shutdown the pipe loop is awaited, with its cancellation ignored, and ready.json is
    // deleted. Later launches then see the store as not ready instead of finding an address for a
    // stopped host.
    try{await app.WaitForShutdownAsync();}
    finally{try{await launcherLoop;}catch(OperationCanceledException){} File.Delete(readyPath);}
}

public partial class Program
{
}

/// <summary>
/// A request/reply channel, one JSON line each way, lets a second launcher get a sign-in link from
/// the running host over a pipe limited to the current user.
/// </summary>
internal static class LocalLaunchPipe
{
    /// <summary>
    /// Both sides reject any line whose protocol value differs from this tag.
    /// </summary>
    private const string Protocol = "ielts.local-launch.v1";
    private static string Name(string storeIdentity)
    {
        // The hashed Windows SID (elsewhere the user name) gives each user a separate pipe name.
        string owner = !OperatingSystem.IsWindows() ? Environment.UserName : System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? throw new UnauthorizedAccessException("A Windows user identity is required.");
        var hashedOwner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner)))[..12];
        // Adding the store identity gives one pipe per user and store.
        return "GalbeDor."+hashedOwner+"."+storeIdentity;
    }
    public static async Task<string> Request(string storeIdentity,string address,int serverPid)
    {
        // One eight-second budget covers connecting, writing and reading the reply.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await using var pipe=new System.IO.Pipes.NamedPipeClientStream(".",Name(storeIdentity),System.IO.Pipes.PipeDirection.InOut,System.IO.Pipes.PipeOptions.CurrentUserOnly|System.IO.Pipes.PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        using var reader=new StreamReader(pipe,Encoding.UTF8,false,1024,true);
        using var writer=new StreamWriter(pipe,new UTF8Encoding(false),1024,true){AutoFlush=true};
        // A fresh nonce that the reply must echo, so a reply meant for another request is
        // rejected.
        string nonce=Guid.NewGuid().ToString("N");

        await writer.WriteLineAsync(GalbeDor.Wire.Encode(new{protocol=Protocol,requestId=nonce,pid=serverPid}).AsMemory(),timeout.Token);

        var line=await reader.ReadLineAsync(timeout.Token);
        // A missing line means the server closed without answering. The 4096-character cap bounds
        // what is parsed.
        if(line is null || line.Length>4096) throw new InvalidDataException("Invalid local launcher reply.");
        using var document=System.Text.Json.JsonDocument.Parse(line);var reply=document.RootElement;var expected=new Uri(address);
        string bootstrap=reply.GetProperty("bootstrap").GetString()!;
        if(reply.GetProperty("protocol").GetString()!=Protocol || reply.GetProperty("requestId").GetString()!=nonce || reply.GetProperty("pid").GetInt32()!=serverPid || reply.GetProperty("expires").GetDateTimeOffset()<DateTimeOffset.UtcNow || !Uri.TryCreate(bootstrap,UriKind.Absolute,out var actual) || actual.Scheme!="http" || actual.Host!="127.0.0.1" || actual.Port!=expected.Port || actual.AbsolutePath!="/local/connect") throw new InvalidDataException("Local launcher protocol or process mismatch.");
        return bootstrap;
    }
    public static async Task Serve(string storeIdentity,Func<string> bootstrap,CancellationToken stopping)
    {
        while(!stopping.IsCancellationRequested)
        {
            // A maximum of one server instance means one client at a time. A new pipe is created
            // each iteration and disposed when that iteration ends, including on continue.
            await using var pipe=new System.IO.Pipes.NamedPipeServerStream(Name(storeIdentity),System.IO.Pipes.PipeDirection.InOut,1,System.IO.Pipes.PipeTransmissionMode.Byte,System.IO.Pipes.PipeOptions.CurrentUserOnly|System.IO.Pipes.PipeOptions.Asynchronous,1024,4096);
            try
            {
                // After a client connects, it has three seconds to send its request line.
                await pipe.WaitForConnectionAsync(stopping);using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stopping);timeout.CancelAfter(TimeSpan.FromSeconds(3));
                using var reader=new StreamReader(pipe,Encoding.UTF8,false,1024,true);using var writer=new StreamWriter(pipe,new UTF8Encoding(false),1024,true){AutoFlush=true};
                string? line=await reader.ReadLineAsync(timeout.Token);
                // Empty or oversized input is dropped by closing the connection without a reply.
                if(line is null || line.Length>4096) continue;
                {
                    using var document=System.Text.Json.JsonDocument.Parse(line);var request=document.RootElement;string? nonce=request.GetProperty("requestId").GetString();
                    // Requests with another pid or protocol, or with a nonce not in 32-hex-digit N
                    // format, get no reply, and the client sees the stream end.
                    if(request.GetProperty("protocol").GetString()!=Protocol || request.GetProperty("pid").GetInt32()!=Environment.ProcessId || !Guid.TryParseExact(nonce,"N",out _)) continue;
                    // A token is minted only for a valid request, and the reply's expiry matches
                    // NewBootstrap's two-minute lifetime. NewBootstrap's IOException at 16 pending
                    // tokens is caught below.
                    await writer.WriteLineAsync(GalbeDor.Wire.Encode(new{protocol=Protocol,requestId=nonce!,pid=Environment.ProcessId,bootstrap=bootstrap(),expires=DateTimeOffset.UtcNow.AddMinutes(2)}).AsMemory(),timeout.Token);
                }
            }
            catch(OperationCanceledException) when(!stopping.IsCancellationRequested){}
            catch(Exception ex) when(ex is IOException or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or FormatException){}
        }
    }
}
