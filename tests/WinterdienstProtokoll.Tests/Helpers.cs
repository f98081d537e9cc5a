using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("wdp-test-").FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class Network
{
    /// <summary>A port on 127.0.0.1 that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The caller's part: signs a protocol with an ECDsa P-256 key, DER signature over the file's bytes.</summary>
public sealed class TestSigner : IProtocolSigner
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string? PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public List<string> Signed { get; } = [];

    public bool Sign(string protocolPath)
    {
        var signature = _key.SignData(File.ReadAllBytes(protocolPath), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        ProtocolSignature.Write(protocolPath, PublicKey!, Convert.ToBase64String(signature), "Streufahrzeug 3",
            Tour.Start);
        Signed.Add(protocolPath);
        return true;
    }
}

/// <summary>A winter-service tour recorded through RecordingSession, as the vehicle app does it.</summary>
public static class Tour
{
    public static readonly DateTimeOffset Start = new(2026, 1, 15, 5, 0, 0, TimeSpan.FromHours(1));

    public const double Latitude = 48.1000;
    public const double Longitude = 11.5000;

    public static TourContext Context(MeasureType measure = MeasureType.RaeumenUndStreuen) => new()
    {
        Driver = "FK-104",
        Vehicle = "HOL-WD 3",
        Equipment = "Schneepflug und Streuer",
        Route = "F3",
        RouteLabel = "Grundterrain",
        RouteClass = "II",
        Measure = measure,
        GritType = "Feuchtsalz",
        GritAmountGramsPerSquareMeter = 15,
        Weather = "Schneefall",
        TemperatureCelsius = -3,
        SnowDepthCm = 4,
        RoadCondition = "Schneematsch",
    };

    /// <summary>
    /// Begins at <see cref="Start"/>, drives north for <paramref name="waypoints"/> ticks of ten
    /// seconds (about 111 m each), logs one incident on the way and completes.
    /// </summary>
    public static string Record(ProtocolStorage storage, int waypoints = 6)
    {
        var session = new RecordingSession(storage);
        session.Begin(Context(), Start);
        var at = Start;
        for (var i = 0; i < waypoints; i++)
        {
            at = at.AddSeconds(10);
            session.ReportFix(Latitude + i * 0.001, Longitude, 5, at);
            session.Tick(at);
            if (i == waypoints / 2)
            {
                session.LogIncident("Straße gesperrt", at.AddSeconds(1));
            }
        }

        return session.Complete(at.AddMinutes(5))!;
    }
}
