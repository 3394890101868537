/*
 * Checks the binary lap format of LapTelemetryFile. The current version must round-trip every
 * field. Files of versions 1 to 3 must read with defaults for the fields they lack. A wrong magic,
 * truncated data or an unknown version must throw InvalidDataException. Build lays files out by
 * hand, so these tests pin the byte layout itself, not just what the writer and reader agree on.
 */
using System.Buffers.Binary;
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public sealed class LapTelemetryFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lmucoach-lmtl-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static readonly LapTelemetrySample V1 = new(1.5f, 2.5f, 3.5f, 4.5f, 5.5f, 6.5f, 7.5f, 8.5f, 9.5f, 10.5f);
    /// <summary>
    /// V2 and V3 add exactly the fields Build writes for those versions, so an equality check
    /// covers both the values read and the defaults.
    /// </summary>
    private static readonly LapTelemetrySample V2 = V1 with { Gear = 4, Rpm = 7000f, Fuel = 50f, AbsActive = true, TcActive = true };
    private static readonly LapTelemetrySample V3 = V2 with { AbsLevel = 2, TcLevel = 3, TcCut = 4 };

    /// <summary>A one-sample file laid out byte by byte as the given version writes it.</summary>
    private string Build(ushort version, int sampleSize, uint magic = LapTelemetryFile.Magic, int cut = 0)
    {
        // Header: a 4-byte magic, a 2-byte version at offset 4 and a 4-byte sample count at offset
        // 6, all little endian.
        var data = new byte[LapTelemetryFile.HeaderSize + sampleSize];
        BinaryPrimitives.WriteUInt32LittleEndian(data, magic);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), version);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6), 1);
        var s = data.AsSpan(LapTelemetryFile.HeaderSize);
        // The ten version-1 floats are 1.5, 2.5 … 10.5, matching V1.
        for (int i = 0; i < 10; i++)
            BinaryPrimitives.WriteSingleLittleEndian(s[(i * 4)..], i + 1.5f);
        if (sampleSize >= LapTelemetryFile.SampleSizeV2)
        {
            BinaryPrimitives.WriteInt32LittleEndian(s[40..], 4);
            BinaryPrimitives.WriteSingleLittleEndian(s[44..], 7000f);
            BinaryPrimitives.WriteSingleLittleEndian(s[48..], 50f);
            s[52] = s[53] = 1;
        }
        if (sampleSize >= LapTelemetryFile.SampleSizeV3)
            (s[56], s[57], s[58], s[59]) = (2, 3, 4, 9);
        var path = Path.Combine(_dir, $"v{version}-{magic}-{cut}.lmtl");
        // cut drops that many trailing bytes. Version, magic and cut all go into the file name, so
        // every variant gets its own file.
        File.WriteAllBytes(path, data[..^cut]);
        return path;
    }

    [Fact]
    public void Current_version_round_trips_every_field()
    {
        var samples = new[]
        {
            V3 with { TcSlip = 5, FuelCapacity = 90.5f, RearBrakeBias = 54.5f },
            new LapTelemetrySample(90f, 4000f, 0f, 1f, -0.5f, 80f, -1.25f, 1f, 2f, 3f, Gear: -1, TcLevel: 255),
        };
        var path = Path.Combine(_dir, "sub", "lap-001.lmtl");

        LapTelemetryFile.Write(path, samples);

        // The file must be exactly the header plus two fixed-size samples.
        Assert.Equal(LapTelemetryFile.HeaderSize + 2 * LapTelemetryFile.SampleSize, new FileInfo(path).Length);
        Assert.Equal(samples, LapTelemetryFile.Read(path));
    }

    [Fact]
    public void Older_versions_read_with_defaults_for_later_fields()
    {
        Assert.Equal(V1, Assert.Single(LapTelemetryFile.Read(Build(1, LapTelemetryFile.SampleSizeV1))));
        Assert.Equal(V2, Assert.Single(LapTelemetryFile.Read(Build(2, LapTelemetryFile.SampleSizeV2))));
        Assert.Equal(V3, Assert.Single(LapTelemetryFile.Read(Build(3, LapTelemetryFile.SampleSizeV3))));
    }

    [Fact]
    public void Damaged_files_throw_invalid_data()
    {
        Assert.Throws<InvalidDataException>(() => LapTelemetryFile.Read(Build(4, LapTelemetryFile.SampleSizeV4, magic: 0x12345678)));
        // Both a one-byte and a 70-byte truncation must be rejected, not read as fewer samples.
        Assert.Throws<InvalidDataException>(() => LapTelemetryFile.Read(Build(4, LapTelemetryFile.SampleSizeV4, cut: 1)));
        Assert.Throws<InvalidDataException>(() => LapTelemetryFile.Read(Build(4, LapTelemetryFile.SampleSizeV4, cut: 70)));
        // Version 9 is not a known version.
        Assert.Throws<InvalidDataException>(() => LapTelemetryFile.Read(Build(9, LapTelemetryFile.SampleSizeV4)));
    }
}
