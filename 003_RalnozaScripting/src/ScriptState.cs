/*
 * Lists the states a script run can be in.
 */
namespace Ralnoza.Scripting;

public enum ScriptState
{
    Running,
    Finished,
    Failed,
    Stopped,
}
