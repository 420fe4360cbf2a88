using System;

namespace WCClientInstaller
{
    /// <summary>
    /// One step of the install, upgrade or uninstall that CommitPage runs.
    /// </summary>
    public class InstallTask
    {
        public InstallTask(String name, String desc, String para1)
        {
            TaskName = name;
            TaskDesc = desc;
            TaskPara1 = para1;
        }

        public String TaskName { get; set; }
        public String TaskDesc { get; set; }
        // the service name for STOPSVC, STARTSVC and DELETESVC
        public String TaskPara1 { get; set; }
        public bool Done { get; set; }
        public bool Success { get; set; }
        public String LastReason { get; set; }
    }
}
