/*
 * Stores one lap's telemetry samples as a little-endian binary file: a 12-byte header with the
 * magic number at offset 0, the version at 4 and the sample count at 6, then fixed-size records
 * back to back. Write always emits version 4 records of 68 bytes. Read accepts versions 1 to 4,
 * picks the record size from the version, and sets fields an older layout lacks to zero or false.
 * Each later version only appends bytes to the one before, so the readers differ only in how far
 * into a record they read.
 */
using System.Buffers.Binary;

namespace LMUCoach.Core.Training;

public static class LapTelemetryFile
{
    public const uint Magic = 0x4C544D4C; // "LMTL" on disk
    /// <summary>Current sample layout: 60-byte v3 prefix plus fuel capacity and rear brake bias.</summary>
    public const ushort Version = 4;
    /// <summary>
    /// Older versions are only read; Write never produces them.
    /// </summary>
    public const ushort VersionV1 = 1;
    public const ushort VersionV2 = 2;
    public const ushort VersionV3 = 3;
    public const int HeaderSize = 12;
    /// <summary>
    /// 40 bytes is ten floats; 56 adds gear, rpm and fuel (to 52), two flag bytes and two zero
    /// bytes; 60 adds four assist-level bytes; 68 adds two floats.
    /// </summary>
    public const int SampleSizeV1 = 40;
    public const int SampleSizeV2 = 56;
    public const int SampleSizeV3 = 60;
    public const int SampleSizeV4 = 68;
    public const int SampleSize = SampleSizeV4;

    public static void Write(string path, IReadOnlyList<LapTelemetrySample> samples)
    {
        // Both checks run before any directory or file is touched; FileMode.Create then truncates
        // an existing file.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(samples);

        // A bare file name has no directory part, so nothing is created.
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        using FileStream fs = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // Header bytes 10 and 11 are neither written here nor read by Read.
        Span<byte> header = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(header, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(header.Slice(6), (uint)samples.Count);
        fs.Write(header);

        // One buffer serves all samples; WriteSampleV4 rewrites all 68 bytes each time, so nothing
        // carries over from the previous sample.
        Span<byte> sample = stackalloc byte[SampleSize];
        foreach (LapTelemetrySample s in samples)
        {
            WriteSampleV4(sample, s);
            fs.Write(sample);
        }
    }

    public static IReadOnlyList<LapTelemetrySample> Read(string path)
    {
        // The whole file is loaded, then checked in order: length, magic, version, and whether the
        // count fits.
        byte[] data = File.ReadAllBytes(path);
        if (data.Length < HeaderSize)
            throw new InvalidDataException("Plik telemetrii za krótki.");

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4));
        if (magic != Magic)
            throw new InvalidDataException("Zły magic pliku telemetrii.");

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4, 2));
        // An unknown version is rejected before the count is used.
        int sampleSize = version switch
        {
            VersionV1 => SampleSizeV1,
            VersionV2 => SampleSizeV2,
            VersionV3 => SampleSizeV3,
            Version => SampleSize,
            _ => throw new InvalidDataException($"Nieobsługiwana wersja telemetrii: {version}."),
        };

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(6, 4));
        // Example: version 4 with 100 samples needs 12 + 100 × 68 = 6812 bytes; a shorter file is
        // rejected, while bytes past that are ignored.
        int expected = HeaderSize + (int)count * sampleSize;
        if (data.Length < expected)
            throw new InvalidDataException("Plik telemetrii ucięty.");

        // The count already fits in the data, so the list is presized and the loop reads exactly
        // that many records.
        var samples = new List<LapTelemetrySample>((int)count);
        int offset = HeaderSize;
        for (int i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> src = data.AsSpan(offset, sampleSize);
            // The default arm is reached only for the current version, since the first switch
            // rejected every other unknown one.
            samples.Add(version switch
            {
                VersionV1 => ReadSampleV1(src),
                VersionV2 => ReadSampleV2(src),
                VersionV3 => ReadSampleV3(src),
                _ => ReadSampleV4(src),
            });
            offset += sampleSize;
        }

        return samples;
    }

    /// <summary>
    /// Bytes 0 to 55 come from the shared core, 56 to 59 hold the assist levels, 60 to 67 the two
    /// floats.
    /// </summary>
    private static void WriteSampleV4(Span<byte> dest, in LapTelemetrySample s)
    {
        WriteSampleV2Core(dest, s);
        dest[SampleSizeV2] = s.AbsLevel;
        dest[SampleSizeV2 + 1] = s.TcLevel;
        dest[SampleSizeV2 + 2] = s.TcCut;
        dest[SampleSizeV2 + 3] = s.TcSlip;
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(SampleSizeV3), s.FuelCapacity);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(SampleSizeV3 + 4), s.RearBrakeBias);
    }

    /// <summary>
    /// Every field is four bytes except the two flags; bytes 54 and 55 are set to zero so the core
    /// always fills 56 bytes.
    /// </summary>
    private static void WriteSampleV2Core(Span<byte> dest, in LapTelemetrySample s)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest[0..], s.LapTimeS);
        BinaryPrimitives.WriteSingleLittleEndian(dest[4..], s.LapDistanceM);
        BinaryPrimitives.WriteSingleLittleEndian(dest[8..], s.Throttle);
        BinaryPrimitives.WriteSingleLittleEndian(dest[12..], s.Brake);
        BinaryPrimitives.WriteSingleLittleEndian(dest[16..], s.Steering);
        BinaryPrimitives.WriteSingleLittleEndian(dest[20..], s.SpeedKph);
        BinaryPrimitives.WriteSingleLittleEndian(dest[24..], s.DeltaBest);
        BinaryPrimitives.WriteSingleLittleEndian(dest[28..], s.PosX);
        BinaryPrimitives.WriteSingleLittleEndian(dest[32..], s.PosY);
        BinaryPrimitives.WriteSingleLittleEndian(dest[36..], s.PosZ);
        BinaryPrimitives.WriteInt32LittleEndian(dest[40..], s.Gear);
        BinaryPrimitives.WriteSingleLittleEndian(dest[44..], s.Rpm);
        BinaryPrimitives.WriteSingleLittleEndian(dest[48..], s.Fuel);
        dest[52] = (byte)(s.AbsActive ? 1 : 0);
        dest[53] = (byte)(s.TcActive ? 1 : 0);
        dest[54] = 0;
        dest[55] = 0;
    }

    /// <summary>
    /// Only ten floats exist in version 1; everything after PosZ is zero or false.
    /// </summary>
    private static LapTelemetrySample ReadSampleV1(ReadOnlySpan<byte> src)
    {
        return new LapTelemetrySample(
            LapTimeS: BinaryPrimitives.ReadSingleLittleEndian(src[0..]),
            LapDistanceM: BinaryPrimitives.ReadSingleLittleEndian(src[4..]),
            Throttle: BinaryPrimitives.ReadSingleLittleEndian(src[8..]),
            Brake: BinaryPrimitives.ReadSingleLittleEndian(src[12..]),
            Steering: BinaryPrimitives.ReadSingleLittleEndian(src[16..]),
            SpeedKph: BinaryPrimitives.ReadSingleLittleEndian(src[20..]),
            DeltaBest: BinaryPrimitives.ReadSingleLittleEndian(src[24..]),
            PosX: BinaryPrimitives.ReadSingleLittleEndian(src[28..]),
            PosY: BinaryPrimitives.ReadSingleLittleEndian(src[32..]),
            PosZ: BinaryPrimitives.ReadSingleLittleEndian(src[36..]),
            Gear: 0,
            Rpm: 0,
            Fuel: 0,
            AbsActive: false,
            TcActive: false,
            AbsLevel: 0,
            TcLevel: 0,
            TcCut: 0,
            TcSlip: 0,
            FuelCapacity: 0,
            RearBrakeBias: 0);
    }

    /// <summary>
    /// Bytes 54 and 55 are skipped; assist levels and the two later floats are zero.
    /// </summary>
    private static LapTelemetrySample ReadSampleV2(ReadOnlySpan<byte> src)
    {
        return new LapTelemetrySample(
            LapTimeS: BinaryPrimitives.ReadSingleLittleEndian(src[0..]),
            LapDistanceM: BinaryPrimitives.ReadSingleLittleEndian(src[4..]),
            Throttle: BinaryPrimitives.ReadSingleLittleEndian(src[8..]),
            Brake: BinaryPrimitives.ReadSingleLittleEndian(src[12..]),
            Steering: BinaryPrimitives.ReadSingleLittleEndian(src[16..]),
            SpeedKph: BinaryPrimitives.ReadSingleLittleEndian(src[20..]),
            DeltaBest: BinaryPrimitives.ReadSingleLittleEndian(src[24..]),
            PosX: BinaryPrimitives.ReadSingleLittleEndian(src[28..]),
            PosY: BinaryPrimitives.ReadSingleLittleEndian(src[32..]),
            PosZ: BinaryPrimitives.ReadSingleLittleEndian(src[36..]),
            Gear: BinaryPrimitives.ReadInt32LittleEndian(src[40..]),
            Rpm: BinaryPrimitives.ReadSingleLittleEndian(src[44..]),
            Fuel: BinaryPrimitives.ReadSingleLittleEndian(src[48..]),
            AbsActive: src[52] != 0,
            TcActive: src[53] != 0,
            AbsLevel: 0,
            TcLevel: 0,
            TcCut: 0,
            TcSlip: 0,
            FuelCapacity: 0,
            RearBrakeBias: 0);
    }

    /// <summary>
    /// Levels come from bytes 56 to 58; byte 59 is not read and TcSlip becomes zero.
    /// </summary>
    private static LapTelemetrySample ReadSampleV3(ReadOnlySpan<byte> src)
    {
        return new LapTelemetrySample(
            LapTimeS: BinaryPrimitives.ReadSingleLittleEndian(src[0..]),
            LapDistanceM: BinaryPrimitives.ReadSingleLittleEndian(src[4..]),
            Throttle: BinaryPrimitives.ReadSingleLittleEndian(src[8..]),
            Brake: BinaryPrimitives.ReadSingleLittleEndian(src[12..]),
            Steering: BinaryPrimitives.ReadSingleLittleEndian(src[16..]),
            SpeedKph: BinaryPrimitives.ReadSingleLittleEndian(src[20..]),
            DeltaBest: BinaryPrimitives.ReadSingleLittleEndian(src[24..]),
            PosX: BinaryPrimitives.ReadSingleLittleEndian(src[28..]),
            PosY: BinaryPrimitives.ReadSingleLittleEndian(src[32..]),
            PosZ: BinaryPrimitives.ReadSingleLittleEndian(src[36..]),
            Gear: BinaryPrimitives.ReadInt32LittleEndian(src[40..]),
            Rpm: BinaryPrimitives.ReadSingleLittleEndian(src[44..]),
            Fuel: BinaryPrimitives.ReadSingleLittleEndian(src[48..]),
            AbsActive: src[52] != 0,
            TcActive: src[53] != 0,
            AbsLevel: src[56],
            TcLevel: src[57],
            TcCut: src[58],
            TcSlip: 0,
            FuelCapacity: 0,
            RearBrakeBias: 0);
    }

    /// <summary>
    /// Must match WriteSampleV4 offset for offset.
    /// </summary>
    private static LapTelemetrySample ReadSampleV4(ReadOnlySpan<byte> src)
    {
        return new LapTelemetrySample(
            LapTimeS: BinaryPrimitives.ReadSingleLittleEndian(src[0..]),
            LapDistanceM: BinaryPrimitives.ReadSingleLittleEndian(src[4..]),
            Throttle: BinaryPrimitives.ReadSingleLittleEndian(src[8..]),
            Brake: BinaryPrimitives.ReadSingleLittleEndian(src[12..]),
            Steering: BinaryPrimitives.ReadSingleLittleEndian(src[16..]),
            SpeedKph: BinaryPrimitives.ReadSingleLittleEndian(src[20..]),
            DeltaBest: BinaryPrimitives.ReadSingleLittleEndian(src[24..]),
            PosX: BinaryPrimitives.ReadSingleLittleEndian(src[28..]),
            PosY: BinaryPrimitives.ReadSingleLittleEndian(src[32..]),
            PosZ: BinaryPrimitives.ReadSingleLittleEndian(src[36..]),
            Gear: BinaryPrimitives.ReadInt32LittleEndian(src[40..]),
            Rpm: BinaryPrimitives.ReadSingleLittleEndian(src[44..]),
            Fuel: BinaryPrimitives.ReadSingleLittleEndian(src[48..]),
            AbsActive: src[52] != 0,
            TcActive: src[53] != 0,
            AbsLevel: src[56],
            TcLevel: src[57],
            TcCut: src[58],
            TcSlip: src[59],
            FuelCapacity: BinaryPrimitives.ReadSingleLittleEndian(src[60..]),
            RearBrakeBias: BinaryPrimitives.ReadSingleLittleEndian(src[64..]));
    }
}
