namespace CakeHookInstaller
{
    /// <summary>What the install screen installs: nothing chosen yet, the hook, the viewer, or both.</summary>
    public enum InstallMode
    {
        None,
        CakeHook,
        CakeView,
        Bundle,
    }
}
