// Stand-in for LMU's shared-memory telemetry, which needs the game running: replays a CSV file instead.
// The header names are TelemetrySnapshot's parameter names; a column left out takes the parameter's default.
using System.Globalization;
using System.Reflection;

namespace LMUCoach.Telemetry;

/// <summary>
/// Each <see cref="Read"/> returns the next CSV row as a snapshot: times in seconds (an empty cell is null),
/// enums by name, numbers in invariant culture. After the last row the game reads as closed.
/// </summary>
public sealed class ReplayTelemetryReader : ILmuTelemetryReader
{
    private static readonly ConstructorInfo Constructor = typeof(TelemetrySnapshot).GetConstructors().Single();
    private static readonly ParameterInfo[] Parameters = Constructor.GetParameters();

    private readonly StreamReader _csv;
    private readonly string[] _header;

    public ReplayTelemetryReader(string path)
    {
        _csv = new StreamReader(path);
        _header = (_csv.ReadLine() ?? "").Split(',').Select(h => h.Trim()).ToArray();
    }

    public TelemetrySnapshot Read()
    {
        var line = _csv.ReadLine();
        var cells = string.IsNullOrWhiteSpace(line) ? Array.Empty<string>() : line.Split(',');
        return (TelemetrySnapshot)Constructor.Invoke(Parameters.Select(p => Value(p, cells)).ToArray());
    }

    private object? Value(ParameterInfo parameter, string[] cells)
    {
        var column = Array.IndexOf(_header, parameter.Name);
        var cell = column >= 0 && column < cells.Length ? cells[column].Trim() : "";
        var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
        if (cell.Length == 0)
        {
            if (parameter.HasDefaultValue) return parameter.DefaultValue;
            if (type == typeof(string)) return "";
            return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }

        if (type == typeof(string)) return cell;
        if (type == typeof(TimeSpan)) return TimeSpan.FromSeconds(double.Parse(cell, CultureInfo.InvariantCulture));
        if (type.IsEnum) return Enum.Parse(type, cell);
        return Convert.ChangeType(cell, type, CultureInfo.InvariantCulture);
    }

    public void Dispose() => _csv.Dispose();
}
