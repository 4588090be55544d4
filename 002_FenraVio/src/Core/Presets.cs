// TEMP PLACEHOLDER (H-form)
namespace FenraVio.Core;

public static class Presets
{
    public static ValueStore? Store { get; set; }
    public static bool Exists(Preset preset) => throw new NotImplementedException();
    public static bool HasState(Preset preset) => throw new NotImplementedException();
    public static void Pick(Node node, Preset preset) => throw new NotImplementedException();
    public static List<string> Watched(Preset preset) => throw new NotImplementedException();
    public static bool Agrees(Node node, Preset preset) => throw new NotImplementedException();
    public static void Land(Values values, Field field, List<string> wanted, List<Option> options) => throw new NotImplementedException();
}
