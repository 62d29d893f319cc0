/*
 * Pay frequencies; UifCalculator scales the monthly UIF ceiling for each.
 */
namespace TeldeFen.Engine;

public enum PayCycle
{
    Monthly,
    Weekly,
    BiWeekly,
    Daily,
}
