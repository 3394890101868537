namespace LMUCoach.Core.Training;

/// <summary>Driver aids captured at the start of a lap.</summary>
public readonly record struct DriverAssists(
    int AbsLevel,
    int TcLevel,
    int TcCut,
    int TcSlip = 0,
    float FuelCapacity = 0f,
    float RearBrakeBias = 0f);
