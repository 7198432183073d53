using System.Net;
using System.Net.Sockets;
using System.Text;
using AlnoVio.Execution;
using AlnoVio.Udf;
using AlnoVio.Values;

namespace AlnoVio.Tests.Plugins;

/// <summary>The plugins as SQL reaches them: installed under <c>ext</c> when the database opens.</summary>
public sealed class PluginSqlTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "alnovio-udf-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Builtin_scalars_answer_through_sql()
    {
        // The database sits in a subfolder so that _dir can also hold the udf folder.
        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(Path.Combine(_dir, "db"));

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            db.Query("SELECT ext.Sha256('abc')").Rows[0][0].AsString);
        Assert.True(db.Query("SELECT ext.IbanValidate('DE89 3704 0044 0532 0130 00')").Rows[0][0].AsBoolean);
        // Changing the last digit breaks the check digits, so validation fails.
        Assert.False(db.Query("SELECT ext.IbanValidate('DE89 3704 0044 0532 0130 01')").Rows[0][0].AsBoolean);
    }

    [Fact]
    public async Task HttpGet_reads_a_loopback_listener_through_sql()
    {
        // Port 0 lets the OS pick a free port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var read = 0;
            // Reads until the blank line that ends the request headers, then sends one fixed reply
            // and closes.
            while (!Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n"))
                read += await stream.ReadAsync(buffer.AsMemory(read));
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello"u8.ToArray());
        });

        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(Path.Combine(_dir, "db"));
        var result = db.Query($"SELECT status, body FROM ext.HttpGet('http://127.0.0.1:{port}/x')");
        // Awaited after the query so that a failure in the listener task fails the test.
        await server;

        Assert.Equal(200L, result.Rows[0][0].AsInt64);
        Assert.Equal("hello", result.Rows[0][1].AsString);
    }

    [Fact]
    public async Task A_module_dll_in_the_udf_folder_is_loaded_and_callable()
    {
        var udf = Directory.CreateDirectory(Path.Combine(_dir, "udf")).FullName;
        // The test assembly itself holds SampleUdfModule, so copying it gives the database a
        // module file to load.
        File.Copy(typeof(SampleUdfModule).Assembly.Location, Path.Combine(udf, "SampleUdf.dll"));

        await using var db = await ElvitiaDatabase.OpenOrCreateAsync(
            Path.Combine(_dir, "db"), new ElvitiaDatabaseOptions(UdfDirectory: udf));

        // The function is reachable under ext by its own Name.
        Assert.Equal("ABC", db.Query("SELECT ext.SampleUpper('abc')").Rows[0][0].AsString);
    }
}

/// <summary>A user plugin module; the test copies this assembly into a udf folder.</summary>
public sealed class SampleUdfModule : IElvitiaUdfModule
{
    public string Name => "Sample";

    public IEnumerable<IElvitiaUdf> CreateFunctions() => [new SampleUpper()];

    private sealed class SampleUpper : IElvitiaScalarUdf
    {
        public string Name => "SampleUpper";
        public IReadOnlyList<UdfParameter> Parameters { get; } = [new("@text", UdfType.String)];
        public bool IsDeterministic => true;
        public UdfType ReturnType => UdfType.String;
        public ElvitiaValue Invoke(ReadOnlySpan<ElvitiaValue> arguments) => ElvitiaValue.FromString(arguments[0].AsString.ToUpperInvariant());
    }
}
