// The host's part of WinterdienstProtokoll.Core, as the vehicle app does it, and no more:
//
//   dotnet run --project example -- FOLDER [--licence FILE] [--trial FILE] [--mail FILE]
//
// 1. the licence is evaluated before a new recording; without one that allows recording it stops there,
// 2. a short tour is recorded into FOLDER, signed with a key kept in FOLDER, and summarised,
// 3. with a mail settings file (MailSettings as JSON) the outbox is emptied.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using WinterdienstProtokoll.Core.Licensing;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Sending;

if (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
{
    Console.Error.WriteLine("usage: example FOLDER [--licence FILE] [--trial FILE] [--mail FILE]");
    return 2;
}

var folder = args[0];
string? Option(string name) =>
    Array.IndexOf(args, name) is var i and > 0 && i + 1 < args.Length ? args[i + 1] : null;
string? Read(string? file) => file is null ? null : File.ReadAllText(file);

// 1. Licence, with the shipped keys.
var now = DateTimeOffset.Now;
var trial = TrialCheck.Verify(Read(Option("--trial")), Environment.MachineName, "winterdienst");
var status = LicenseCheck.Evaluate(Read(Option("--licence")), now, trial);
Console.WriteLine(status.Message);
if (!status.AllowsRecording)
{
    return 1;
}

// 2. Record a short tour.
var storage = new ProtocolStorage(folder, new DeviceKeySigner(folder));
var context = new TourContext
{
    Driver = "FK-104",
    Vehicle = "HOL-WD 3",
    Equipment = "Schneepflug und Streuer",
    Route = "F3",
    Measure = MeasureType.RaeumenUndStreuen,
    GritType = "Feuchtsalz",
    GritAmountGramsPerSquareMeter = 15,
    Weather = "Schneefall",
    TemperatureCelsius = -3,
    RoadCondition = "Schneematsch",
};
if (RecordingValidator.Validate(context) is { } problem)
{
    Console.WriteLine(problem);
    return 1;
}

var session = new RecordingSession(storage);
session.Begin(context, now);
var at = now;
for (var i = 0; i < 6; i++)
{
    at = at.AddSeconds(10);
    session.ReportFix(48.1 + i * 0.001, 11.5, 5, at);
    session.Tick(at);
}
session.LogIncident("Streugut nachgefasst", at.AddSeconds(1));
var path = session.Complete(at.AddSeconds(10))!;

var summary = ProtocolSummary.Read(path);
Console.WriteLine($"Protokoll:  {summary.FileName}");
Console.WriteLine($"Strecke:    {summary.DescribeRoute()}, Fahrer {summary.Driver}, Fahrzeug {summary.Vehicle}");
Console.WriteLine($"Maßnahme:   {string.Join(", ", summary.Measures)}; Streugut: {string.Join(", ", summary.Grit)}");
Console.WriteLine($"Wegpunkte:  {summary.WaypointCount}, {summary.DistanceMeters:0} m, {summary.Events.Count} Einträge im Verlauf");
Console.WriteLine($"Signatur:   {SignatureFindings.Describe(ProtocolSignature.Verify(path), Environment.MachineName).Text}");

// 3. Empty the outbox.
if (Option("--mail") is { } mailFile)
{
    var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    var settings = JsonSerializer.Deserialize<MailSettings>(File.ReadAllText(mailFile), json)!;
    var sender = new LastFailure(new MailTransportSelector(new SmtpProtocolSender(), new EwsProtocolSender()));
    var report = await new OutboxDispatcher(storage, sender).FlushAsync(settings);
    Console.WriteLine($"Versand:    {report.Sent} gesendet, {report.Remaining} im Ausgang, {report.Skipped} unlesbar");
    if (sender.Exception is { } exception)
    {
        Console.WriteLine($"Fehler:     {MailTransportSelector.Diagnose(settings, exception)}");
    }
}

return 0;

/// <summary>The caller's signer: an ECDsa P-256 key kept in the folder, DER signature over the file's bytes.</summary>
sealed class DeviceKeySigner : IProtocolSigner
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public DeviceKeySigner(string folder)
    {
        var file = Path.Combine(folder, "geraeteschluessel.pem");
        if (File.Exists(file))
        {
            _key.ImportFromPem(File.ReadAllText(file));
        }
        else
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, _key.ExportECPrivateKeyPem());
        }
    }

    public string? PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public bool Sign(string protocolPath)
    {
        var signature = _key.SignData(File.ReadAllBytes(protocolPath), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        ProtocolSignature.Write(protocolPath, PublicKey!, Convert.ToBase64String(signature), Environment.MachineName,
            DateTimeOffset.Now);
        return true;
    }
}

/// <summary>Keeps the exception behind a failed send, so that it can be worded for the user.</summary>
sealed class LastFailure(IProtocolSender inner) : IProtocolSender
{
    public Exception? Exception { get; private set; }

    public async Task SendAsync(MailSettings settings, ProtocolSummary protocol, CancellationToken cancellationToken = default)
    {
        try
        {
            await inner.SendAsync(settings, protocol, cancellationToken);
        }
        catch (Exception exception)
        {
            Exception = exception;
            throw;
        }
    }

    public Task TestConnectionAsync(MailSettings settings, CancellationToken cancellationToken = default) =>
        inner.TestConnectionAsync(settings, cancellationToken);
}
