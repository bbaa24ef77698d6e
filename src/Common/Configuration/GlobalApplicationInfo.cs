using System;
using System.IO;

namespace Intel.SBA.Common.Configuration
{
    public static class GlobalApplicationInfo
    {
        public static readonly string ApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Intel", "SBA");

        public static readonly string ApplicationGuiDataPath = Path.Combine(ApplicationDataPath, "GUI");
    }
}
