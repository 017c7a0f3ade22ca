/*
 * Whether a logic component is busy working or idle.
 */
namespace Shared.Base.Types;

public enum LogicStatus
{
    Working,
    Idle
}
