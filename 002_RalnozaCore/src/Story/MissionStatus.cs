/*
 * Marks a mission active or completed; Active, being zero, is the default value.
 */
namespace Ralnoza.Core.Story;

public enum MissionStatus
{
    Active,
    Completed,
}
