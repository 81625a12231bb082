// Stand-in for the Wwise sound engine's Unity API: its initialisation and ids from event names.
using System.Text;

public static class AkUnitySoundEngine
{
    private static bool initialized;

    // Host: the game initialises the sound engine after the plugins have loaded.
    public static void Init() => initialized = true;

    public static bool IsInitialized() => initialized;

    // A Wwise id is the 32-bit FNV-1 hash of the lower-cased name.
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
        {
            hash = (hash * 16777619) ^ b;
        }
        return hash;
    }
}
