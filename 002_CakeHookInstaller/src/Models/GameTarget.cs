namespace CakeHookInstaller.Models;

/// <summary>The game a package is built for. The first value is the default.</summary>
public enum GameTarget
{
    WWE2K25,
    WWE2K26,
}
