// Stand-in for the credentials broker (creds-broker). It serves the broker's pipe for the current
// user (PipeName.ForCurrentUser(), the name CredsBroker.Client.Creds connects to) and answers "get"
// for the one secret it was given at start:
//   dotnet run --project stubs/CredsBrokerStub -- --name NAME [--value VALUE]
// Without --value the secret is read from the CREDS_BROKER_STUB_VALUE environment variable.
// Framing as in the client: u32 little-endian length, then UTF-8 JSON (BrokerRequest in,
// BrokerResponse out, through ProtocolJsonContext). Any other name gets "not-found", any other op
// "unknown-op".
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using CredsBroker.Shared;

string? Arg(string flag) => args.SkipWhile(a => a != flag).Skip(1).FirstOrDefault();
var name = Arg("--name") ?? throw new ArgumentException("--name NAME is required.");
var value = Arg("--value") ?? Environment.GetEnvironmentVariable("CREDS_BROKER_STUB_VALUE")
            ?? throw new ArgumentException("--value VALUE or CREDS_BROKER_STUB_VALUE is required.");
var pipeName = PipeName.ForCurrentUser();
Console.WriteLine($"creds broker stub serving '{name}' on pipe {pipeName}");

while (true)
{
    var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await server.WaitForConnectionAsync();
    _ = Serve(server);
}

async Task Serve(NamedPipeServerStream pipe)
{
    await using (pipe)
    {
        try
        {
            var header = new byte[4];
            await pipe.ReadExactlyAsync(header);
            var body = new byte[checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header))];
            await pipe.ReadExactlyAsync(body);
            BrokerResponse response;
            try
            {
                var request = JsonSerializer.Deserialize(body, ProtocolJsonContext.Default.BrokerRequest);
                response = request?.Op != Ops.Get ? new(false, Error: $"unknown op '{request?.Op}'", ErrorCode: BrokerErrorCodes.UnknownOp)
                    : request.Name == name ? new(true, Value: value, RequestId: request.RequestId)
                    : new(false, Error: $"no secret named '{request.Name}'", ErrorCode: BrokerErrorCodes.NotFound, RequestId: request.RequestId);
                Console.WriteLine($"{request?.Op} '{request?.Name}' for app '{request?.AppId}': {(response.Ok ? "ok" : response.ErrorCode)}");
            }
            catch (JsonException)
            {
                response = new(false, Error: "malformed request", ErrorCode: BrokerErrorCodes.InvalidRequest);
            }
            var reply = JsonSerializer.SerializeToUtf8Bytes(response, ProtocolJsonContext.Default.BrokerResponse);
            BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)reply.Length);
            await pipe.WriteAsync(header);
            await pipe.WriteAsync(reply);
            await pipe.FlushAsync();
        }
        catch (IOException) { } // the client went away
    }
}
