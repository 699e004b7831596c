namespace GalvaRia.Product.Shell.Copilot;

/// <summary>The side of the shell where the copilot chat column is docked; None while it is not docked.</summary>
public enum CopilotDockSide
{
    None,
    Left,
    Right
}
