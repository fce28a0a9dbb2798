using System;
using System.IO;

namespace AIStudio.Tests.Support
{
    /// <summary>
    /// Points the application-data folder (XDG_CONFIG_HOME under Mono) at a temporary directory,
    /// so the chat database never lands in the real profile.
    /// </summary>
    public static class TestProfile
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "aistudio-profile-" + Guid.NewGuid().ToString("N"));

        public static void Use()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }
    }
}
