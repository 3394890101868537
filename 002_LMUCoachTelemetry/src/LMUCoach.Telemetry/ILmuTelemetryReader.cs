/*
 * Declares a disposable source that hands back one telemetry snapshot for each Read call.
 */
using System;

namespace LMUCoach.Telemetry;

public interface ILmuTelemetryReader : IDisposable
{
    TelemetrySnapshot Read();
}
