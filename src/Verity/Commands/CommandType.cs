namespace Verity.Commands;

/// <summary>
/// The actions a model reply can ask for through its tags.
/// </summary>
public enum CommandType
{
    LightsOn,
    LightsOff,
    FaceMad,
    CheckScrap,
    Kill
}
