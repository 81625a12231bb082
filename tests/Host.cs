using System;
using System.IO;
using SaturatedZygon;
using UnityEngine;
using Xunit;

// The tests share static state (time, the local player, the plugin's callbacks).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaturatedZygon.Tests
{
    // Plays the host once for the whole run, as the loader and the game start the plugin.
    internal static class Host
    {
        internal static ZygonPlugin Plugin;
        internal static readonly string LoadLog, SoundLog;
        internal static readonly uint SoundBeforeInit;

        static Host()
        {
            LoadLog = Capture(() => Plugin = new GameObject().AddComponent<ZygonPlugin>());
            MonoBehaviour.RunFrame(0.5f);
            SoundBeforeInit = ZygonPlugin.Ice_Shard_Sound;
            AkUnitySoundEngine.Init();
            SoundLog = Capture(() => MonoBehaviour.RunFrame(0.5f));
        }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
