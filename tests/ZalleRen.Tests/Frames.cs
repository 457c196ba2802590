namespace ZalleRen.Tests;

/// <summary>Frame lines in the UHFGate stand-in's text protocol: "TT HEX", data laid out as GateMessage parses it.</summary>
public static class Frames
{
    private const string Time = "251214191500";

    public static string Tag(params string[] epcs) =>
        $"01 {Time} {epcs.Length:X2} " + string.Join(" ", epcs.Select(e => $"{e.Length / 2:X2} {e}"));

    public static string Person(int direction) => $"03 {Time} {direction:X2} 00000001 00000000 00000001";

    public static string Ir(int channel, int active) => $"04 {Time} {channel:X2} {active:X2}";
}
