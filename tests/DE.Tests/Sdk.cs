using System;
using System.IO;
using DE.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DE.Tests
{
    /// <summary>
    /// Points the SDK stand-in at a fresh folder tree, starts it through MainDataProxy, then
    /// takes its callback away: RMSDKCallBack names WPF types, which Mono can't compile.
    /// </summary>
    static class Sdk
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "DE.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly string Library = Path.Combine(Root, "Library");
        public static readonly string Devices = Path.Combine(Root, "Devices");
        public static readonly string Outside = Path.Combine(Root, "Outside");

        static Sdk()
        {
            Environment.SetEnvironmentVariable("RMSDK_LIBRARY", Library);
            Environment.SetEnvironmentVariable("RMSDK_DEVICES", Devices);
            Environment.SetEnvironmentVariable("RMSDK_CLOUD", Path.Combine(Root, "Cloud"));
            Directory.CreateDirectory(Outside);
            MainDataProxy proxy = MainDataProxy.Instance;
            RMSDK_API.rmsdk_setCallBack(null);
        }

        /// <summary>
        /// Runs the static constructor before anything else reaches the SDK.
        /// </summary>
        public static void Start()
        {
        }

        /// <summary>
        /// A file outside the library.
        /// </summary>
        public static string File(string name, string content)
        {
            string path = Path.Combine(Outside, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }
    }
}
