// A stand-in for the Docker Engine API, for trying the Docker.CSharp.Client library where no engine
// runs. It is not the engine: it keeps containers in memory and serves only the calls the example makes.
// dotnet run --project stubs/DockerEngine -- --urls http://127.0.0.1:2375
// With --tlscacert, --tlscert and --tlskey (PEM files) it serves HTTPS and requires a client
// certificate signed by that CA, like the engine's --tlsverify.
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
string? caFile = builder.Configuration["tlscacert"];
if (caFile != null)
{
    var ca = X509Certificate2.CreateFromPem(File.ReadAllText(caFile));
    var certificate = X509Certificate2.CreateFromPemFile(builder.Configuration["tlscert"]!, builder.Configuration["tlskey"]);
    builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
    {
        https.ServerCertificate = certificate;
        https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
        https.ClientCertificateValidation = (client, _, _) =>
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(client);
        };
    }));
}
var app = builder.Build();
var containers = new List<Container>();

Container? Find(string key)
{
    lock (containers)
        return containers.Find(c => c.Id == key || c.Name == key);
}

IResult NoSuch(string key) => Results.Json(new { message = $"No such container: {key}" }, statusCode: 404);

app.MapPost("/containers/create", (CreateBody body, string? name) =>
{
    // This stub reads only Image from the create body, while the Docker engine also applies the
    // rest of the container configuration.
    var container = new Container { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), Image = body.Image };
    container.Name = name?.TrimStart('/') ?? container.Id[..12];
    lock (containers)
    {
        if (containers.Find(c => c.Name == container.Name) is Container taken)
            return Results.Json(new { message = $"Conflict. The container name \"/{taken.Name}\" is already in use by container \"{taken.Id}\"." }, statusCode: 409);
        containers.Add(container);
    }
    return Results.Json(new { container.Id, Warnings = Array.Empty<string>() }, statusCode: 201);
});

app.MapPut("/containers/{key}/archive", async (string key, string path, HttpRequest request) =>
{
    if (Find(key) == null)
        return NoSuch(key);
    using var archive = new TarReader(request.Body);
    // The stub reads and discards every tar entry and ignores path. The Docker engine instead
    // extracts the archive into the container at that path.
    while (await archive.GetNextEntryAsync() != null)
    {
    }
    return Results.Ok();
});

app.MapPost("/containers/{key}/start", (string key) =>
{
    if (Find(key) is not Container container)
        return NoSuch(key);
    if (container.Started != null)
        return Results.StatusCode(304);
    // The stub only records a start time and runs nothing, whereas the Docker engine starts the
    // container's process.
    container.Started = DateTime.UtcNow;
    return Results.NoContent();
});

app.MapGet("/containers/json", (string? all) =>
{
    lock (containers)
        return containers.Where(c => c.Started != null || all is "1" or "true").Select(c => new
        {
            c.Id,
            Names = new[] { "/" + c.Name },
            c.Image,
            Status = c.Started is not DateTime started ? "Created"
                : DateTime.UtcNow - started < TimeSpan.FromSeconds(1) ? "Up Less than a second"
                : $"Up {(int)(DateTime.UtcNow - started).TotalSeconds} seconds",
            Ports = Array.Empty<object>(),
        }).ToArray();
});

app.Run();

record CreateBody(string Image);

class Container
{
    public string Id = "", Name = "", Image = "";
    public DateTime? Started;
}
