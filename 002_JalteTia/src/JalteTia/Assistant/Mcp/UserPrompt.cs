/*
 * Two enums: a user's answer to a plan, and pick kinds.
 */
namespace JalteTia.Assistant.Mcp;

public enum PlanChoice
{
    Approve,

    Adjust,

    Cancel,
}

public enum UserPickKind
{
    Point,

    Entity,

    Window,

    Polygon,
}
