/*
 * Five spans from Hour to Year, numbered 0 to 4.
 */
namespace Pulse.Models
{
    public enum GraphScale
    {
        Hour,
        Day,
        Week,
        Month,
        Year
    }
}
