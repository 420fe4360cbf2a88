namespace WCClientInstaller
{
    /// <summary>
    /// A page of the setup wizard; MainWindow asks it before it moves on or back.
    /// </summary>
    public interface WizardPage
    {
        bool CanNext();
        bool CanPrevious();
        bool OnShow();
        bool OnHide();
        bool OnRetry();
    }
}
