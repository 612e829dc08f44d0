// Stand-in for the link to the IBM 4690 store controller (a device that can't be had here):
// the controller's file system is the folder named by the environment variable RCO_CONTROLLER_DIR.
using System;
using System.IO;

using Serilog;

namespace CydeRex.Pos.IBM.RCO
{
    public class RcoFileManager
    {
        public void CopyPosFileToIsp(string posPath, string ispPath)
        {
            var source = Path.Combine(Environment.GetEnvironmentVariable("RCO_CONTROLLER_DIR") ?? "", posPath.TrimStart('/'));
            if (File.Exists(source)) File.Copy(source, ispPath, true);
            else Log.Warning("controller file {0} not found", posPath);
        }
    }
}
