namespace Verity.Entity;

/// <summary>
/// The face shown on Verity's body; the number is what goes over the network.
/// </summary>
public enum VerityFaceState
{
    Happy = 0,
    Mad = 1
}
