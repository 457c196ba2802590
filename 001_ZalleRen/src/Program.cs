/*
 * Builds and runs the gate web host, which can also run as a Windows service. Gate settings are
 * bound from configuration, a branch profile matching Gate:BranchId is laid over the device
 * profile, and the alarm LED channel is forced off. The gate services are registered as
 * singletons, and the background worker also runs as a hosted service. Kestrel listens on two
 * localhost ports, the second over HTTPS with a certificate made on first start. The app then maps
 * the controllers, the SignalR hub and a health endpoint.
 */
using ZalleRen.Hubs;
using ZalleRen.Models;
using ZalleRen.Services;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;

// Under a Windows service the content root is set to the executable's folder, so that appsettings
// files beside the binary are found rather than ones in the service's working directory.
var options = new WebApplicationOptions
{
    ContentRootPath = WindowsServiceHelpers.IsWindowsService()
        ? AppContext.BaseDirectory : null,
    Args = args
};
var builder = WebApplication.CreateBuilder(options);

builder.Host.UseWindowsService();
// ============================================================
// SERVICES
// ============================================================
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowFrontend", policy =>
    {
        // With no Cors:Origins section the only origin allowed is localhost:3000, and credentials
        // are allowed only for the listed origins.
        var origins = builder.Configuration
            .GetSection("Cors:Origins")
            .Get<string[]>() ?? new[] { "http://localhost:3000" };

        policy.WithOrigins(origins)
              .AllowAnyHeader()
              .AllowAnyMethod()
              .AllowCredentials();
    });

    // Cho phép tất cả (dev)
    options.AddPolicy("AllowAll", policy =>
    {
        // A predicate that accepts every origin is used because ASP.NET Core rejects
        // AllowAnyOrigin when it is combined with AllowCredentials.
        policy.SetIsOriginAllowed(_ => true)
              .AllowAnyHeader()
              .AllowAnyMethod()
              .AllowCredentials();
    });
});

builder.Services.AddSignalR();
builder.Services.AddControllers();

builder.Services.Configure<GateOptions>(builder.Configuration.GetSection("Gate"));
// Độ nhạy/chống rung dùng chung các gate single (WA5916-UTC9).
builder.Services.Configure<GateCorrelationOptions>(builder.Configuration.GetSection("Gate:Correlation"));
// The branch id is read straight from configuration so the matching profile can be chosen before
// the container is built.
var gateBranchId = builder.Configuration["Gate:BranchId"];

// ============================================================
// PER-BRANCH PROFILE (KHÔNG bắt buộc)
// ------------------------------------------------------------
// Nếu `Gate:BranchProfiles` có entry trùng `Gate:BranchId` thì các giá trị
// AntennaMask/PowerPerAntenna/RssiPhaseMode của entry đó ghi đè `Gate:Device`.
// ============================================================
var activeBranchProfile = (builder.Configuration.GetSection("Gate:BranchProfiles")
        .Get<List<GateBranchProfile>>()
    ?? new List<GateBranchProfile>())
    .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.BranchId) &&
                         string.Equals(p.BranchId, gateBranchId,
                             StringComparison.OrdinalIgnoreCase));

// Gate:Device is bound first, then each branch field overrides it only when set. An empty
// PowerPerAntenna array keeps the device value, so a branch that sets only AntennaMask changes the
// mask alone.
builder.Services.Configure<GateDeviceProfile>(opts =>
{
    builder.Configuration.GetSection("Gate:Device").Bind(opts);

    if (activeBranchProfile is not null)
    {
        if (activeBranchProfile.AntennaMask is not null)
            opts.AntennaMask = activeBranchProfile.AntennaMask;
        if (activeBranchProfile.PowerPerAntenna is { Length: > 0 })
            opts.PowerPerAntenna = activeBranchProfile.PowerPerAntenna;
        if (activeBranchProfile.RssiPhaseMode is not null)
            opts.RssiPhaseMode = activeBranchProfile.RssiPhaseMode;
    }

    // Tắt kênh LED của alarm (bất chấp giá trị appsettings) => LedCount/LedEnable = 0.
    opts.PersonEnterAction ??= GateAlarmAction.Silent();
    opts.PersonLeaveAction ??= GateAlarmAction.Silent();
    // The two ??= lines make sure both actions exist, so these writes cannot hit null whatever
    // appsettings holds.
    opts.PersonEnterAction.LedEnable = 0;
    opts.PersonEnterAction.LedCount = 0;
    opts.PersonLeaveAction.LedEnable = 0;
    opts.PersonLeaveAction.LedCount = 0;
});

builder.Services.AddSingleton<IGateService, GateService>();
// A factory is used so the client gets ApiBaseUrl from GateOptions when the singleton is first
// resolved.
builder.Services.AddSingleton<GateGalmevelClient>(sp =>
{
    var opts = sp.GetRequiredService<IOptions<GateOptions>>().Value;
    return new GateGalmevelClient(
        sp.GetRequiredService<IHttpClientFactory>(),
        sp.GetRequiredService<ILogger<GateGalmevelClient>>(),
        opts.ApiBaseUrl);
});
builder.Services.AddSingleton<GateDiagnosticsService>();

builder.Services.AddSingleton<GateBackgroundService>();
// The hosted service reuses the singleton, so any class that injects GateBackgroundService gets
// the running worker and not a second instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<GateBackgroundService>());
builder.Services.AddHttpClient();

// ============================================================
// KESTREL
// ============================================================
builder.WebHost.ConfigureKestrel(options =>
{
    // Both ports bind to loopback only and default to 5102 and 5103 when Server:Port and
    // Server:HttpsPort are absent.
    var port = builder.Configuration.GetValue("Server:Port", 5102);
    var httpsPort = builder.Configuration.GetValue("Server:HttpsPort", 5103);

    options.ListenLocalhost(port);

    // HTTPS cho dev
    options.ListenLocalhost(httpsPort, listenOptions =>
    {

        string certPath = Path.Combine(AppContext.BaseDirectory, "localhost.pfx");
        // A certificate is made only when localhost.pfx is missing; later starts reuse the file.
        if (!File.Exists(certPath))
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            var sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName("localhost");
            sanBuilder.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(sanBuilder.Build());

            using var cert = req.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(10));
            // The PFX is exported with no password, which matches UseHttps(certPath) loading it
            // without one.
            File.WriteAllBytes(certPath, cert.Export(X509ContentType.Pfx));

            // The certificate goes into the machine Root store so local clients trust it; opening
            // this store for writing needs administrative rights.
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }

        listenOptions.UseHttps(certPath);
    });
});

var app = builder.Build();
app.Logger.LogInformation(
    "Gate branch profile cho BranchId={BranchId}: {Profile}",
    gateBranchId,
    activeBranchProfile is null
        ? "KHÔNG có entry riêng → dùng Gate:Device mặc định"
        : $"{activeBranchProfile.Name} — mask={activeBranchProfile.AntennaMask}, " +
          $"power=[{string.Join(",", activeBranchProfile.PowerPerAntenna ?? Array.Empty<int>())}], " +
          $"mode={activeBranchProfile.RssiPhaseMode}");
// The chosen policy is applied globally and again on the hub endpoint.
var corsPolicy = app.Environment.IsDevelopment() ? "AllowAll" : "AllowFrontend";
app.UseCors(corsPolicy);
app.MapControllers();
app.MapHub<GateHub>("/hubs/gate").RequireCors(corsPolicy);

// Health check
app.MapGet("/health", () => Results.Ok(new
{
    Status = "Running",
    Time = DateTime.UtcNow
}));

app.Run();
