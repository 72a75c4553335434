// Creates, fills and starts containers through the library, listing them between the steps.
// dotnet run --project example -- ADDRESS NAME=IMAGE...   (DOCKER_CERT_PATH set: TLS with its PEM files)
using System.Formats.Tar;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Docker.CSharp.Client;
using Newtonsoft.Json;

// With no address, only the usage line is printed and the process exits with code 2.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- ADDRESS NAME=IMAGE...");
    return 2;
}
string address = args[0];
string certPath = Environment.GetEnvironmentVariable("DOCKER_CERT_PATH");
using JsonRestClient client = string.IsNullOrEmpty(certPath)
    ? new JsonRestClient(address)
    : new TLSJsonRestClient(address,
        X509Certificate2.CreateFromPemFile(Path.Combine(certPath, "cert.pem"), Path.Combine(certPath, "key.pem")),
        X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(certPath, "ca.pem"))));

// The first listing also serves as a reachability check. A refused connection gives a non-success
// response rather than an exception, so List returns false.
if (!await List())
{
    Console.WriteLine($"{address} gave no answer.");
    return 1;
}
// Split with a limit of 2 keeps any further '=' in the image part, so "web=nginx" gives ["web",
// "nginx"].
string[][] wanted = args.Skip(1).Select(arg => arg.Split('=', 2)).ToArray();
foreach (string[] pair in wanted)
{
    var created = await client.PostAsync($"/containers/create?name={pair[0]}", new { Image = pair[1] });
    if (!await Accepted(created, "create " + pair[0]))
        continue;
    var container = JsonConvert.DeserializeObject<ContainerResponse>(await created.Content.ReadAsStringAsync());
    Console.WriteLine($"created {pair[0]}: {container.Id}");

    var archive = new MemoryStream();
    // The archive is built in memory. leaveOpen keeps the MemoryStream usable after the writer is
    // disposed, and disposing the writer is what writes the tar end-of-archive blocks.
    using (var writer = new TarWriter(archive, leaveOpen: true))
        writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "hello.txt")
        {
            DataStream = new MemoryStream(Encoding.UTF8.GetBytes($"Hello from {pair[0]}\n")),
        });
    // PutAsyncTar sends from the stream's current position, so without this rewind nothing would
    // be sent.
    archive.Position = 0;
    await client.PutAsyncTar($"/containers/{pair[0]}/archive?path=/tmp", archive);
    Console.WriteLine($"copied hello.txt into {pair[0]}:/tmp");
}
// Listing again after each phase shows the containers going from Created to Up.
await List();
foreach (string[] pair in wanted)
{
    if (await Accepted(await client.PostAsync($"/containers/{pair[0]}/start"), "start " + pair[0]))
        Console.WriteLine($"started {pair[0]}");
}
await List();
// This start names a container that does not exist, so it shows how Accepted prints the engine's
// error message.
await Accepted(await client.PostAsync("/containers/no-such-container/start"), "start no-such-container");
return 0;

async Task<bool> List()
{
    // all=1 also lists containers that are not running, which are the ones just created.
    var response = await client.GetAsync("/containers/json?all=1");
    if (!response.IsSuccessStatusCode)
        return false;
    var list = new ListContainersResponse
    {
        Items = JsonConvert.DeserializeObject<ContainerInfo[]>(await response.Content.ReadAsStringAsync()),
    };
    Console.WriteLine($"{list.Items.Length} container(s):");
    foreach (ContainerInfo container in list.Items)
        Console.WriteLine($"  {container.Names[0],-12} {container.Image,-12} {container.ContainerStatus,-5} {container.Status}");
    return true;
}

// Accepted returns true on success. Otherwise it prints the JSON "message" field, or the raw text
// when deserialization gives null, as it does for an empty body.
async Task<bool> Accepted(JsonRestClient.Response response, string what)
{
    if (response.IsSuccessStatusCode)
        return true;
    string text = await response.Content.ReadAsStringAsync();
    Console.WriteLine($"{what}: {JsonConvert.DeserializeAnonymousType(text, new { message = "" })?.message ?? text}");
    return false;
}
