/*
 * Declares three enums for foundation outcomes, placement modes and tower modes.
 */
namespace AutoConnectPower
{
    internal enum FoundationOutcome
    {
        Already,
        Paved,
        Failed
    }

    public enum PlacementMode { Direct, Ghost }

    public enum TowerMode
    {
        TeslaOnly,
        Alternate
    }
}
