using Elvitia.Protos.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace Host.Tests.Protos;

public class MessageRoundTripTests
{
    private static Settings SampleSettings()
    {
        var model = new AIModel { Id = "m1", Name = "Brabevex", Type = AIModelTypes.AnyLlm, Enabled = true };
        // Types_ is the repeated field. Protobuf's C# generator adds the underscore so the name
        // does not clash with the nested Types class.
        model.Types_.Add(AIModelTypes.Text);
        var settings = new Settings
        {
            Host = new HostSettings { Name = "desk", OrcIpAddressOrDomain = "127.0.0.1", Type = HostType.Desktop },
            Model = new ModelSettings { Runtime = BackendRuntimes.Auto, ShowLogs = true },
        };
        settings.Model.Models.Add(model);
        return settings;
    }

    [Fact]
    public void Heartbeat_command_round_trips_through_bytes_and_any_payload()
    {
        var heartbeat = new HeartbeatRequest { Settings = SampleSettings(), LoadedModels = new LoadedModelsReport() };
        heartbeat.LoadedModels.Models.Add(new LoadedModel { Name = "Brabevex", Id = "m1", Type = AIModelTypes.AnyLlm });
        var command = new Command { Name = "HeartbeatRequest", SessionId = "s1", Payload = Any.Pack(heartbeat) };

        // Any keeps the payload's type URL, so Unpack can check the type after the byte round
        // trip.
        var parsed = Command.Parser.ParseFrom(command.ToByteArray());

        // Generated protobuf messages compare by value.
        Assert.Equal(command, parsed);
        var back = parsed.Payload.Unpack<HeartbeatRequest>();
        Assert.Equal(heartbeat, back);
        // Wrapper fields keep "unset" apart from a value: callers fall back with OrcPort ?? 443.
        Assert.Null(back.Settings.Host.OrcPort);
        Assert.Equal("127.0.0.1", back.Settings.Host.OrcIpAddressOrDomain);
    }

    [Fact]
    public void Settings_round_trip_through_json_keeping_unset_wrappers_null()
    {
        var settings = SampleSettings();

        // Unset wrapper fields are left out of the JSON and parse back as null, not 0.
        var json = JsonFormatter.Default.Format(settings);
        var parsed = JsonParser.Default.Parse<Settings>(json);

        Assert.Equal(settings, parsed);
        Assert.Null(parsed.Host.OrcPort);
        Assert.Equal(AIModelTypes.Text, Assert.Single(parsed.Model.Models).Types_.Single());
    }
}
