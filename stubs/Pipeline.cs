// Stand-in for the Runspace.CreatePipeline() and Pipeline of Windows PowerShell, which
// PowerShellStandard.Library does not hold. It is compiled into the installer; Invoke hands the
// commands on to PowerShell.Create() on the same runspace, so Windows' own engine runs them.
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class Pipeline
    {
        private readonly Runspace mRunspace;
        private readonly PSCommand mCommand = new PSCommand();

        public Pipeline(Runspace runspace)
        {
            mRunspace = runspace;
        }

        public CommandCollection Commands
        {
            get { return mCommand.Commands; }
        }

        public Collection<PSObject> Invoke()
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = mRunspace;
                powerShell.Commands = mCommand;
                return powerShell.Invoke();
            }
        }
    }

    public static class RunspacePipelineExtensions
    {
        public static Pipeline CreatePipeline(this Runspace runspace)
        {
            return new Pipeline(runspace);
        }
    }
}
