namespace LMUCoach.Core.Training;

/// <summary>
/// Compact per-frame vehicle-state sample.
/// </summary>
public readonly record struct LapTelemetrySample(
    float LapTimeS,
    float LapDistanceM,
    float Throttle,
    float Brake,
    float Steering,
    float SpeedKph,
    float DeltaBest,
    float PosX,
    float PosY,
    float PosZ,
    int Gear = 0,
    float Rpm = 0f,
    float Fuel = 0f,
    bool AbsActive = false,
    bool TcActive = false,
    byte AbsLevel = 0,
    byte TcLevel = 0,
    byte TcCut = 0,
    byte TcSlip = 0,
    float FuelCapacity = 0f,
    float RearBrakeBias = 0f);
