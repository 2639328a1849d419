namespace SWModules
{
    /// <summary>
    /// The states of the float's mission. FirstSurfacing is listed first, so it is the default
    /// value and therefore the state at power-up, before the state machine sets another.
    /// </summary>
    public enum CPFStates
    {
        FirstSurfacing,
        AtSurface,
        AtPark,
        Ascending,
        Descending,
        AtAnchor,
        OceanProfileDive,
        OceanProfileDescend,
        OceanProfileTransition,
        OceanProfileClimb,
        OceanProfilePointSample,
        BottomProfileTransition,
        BottomProfileCompression,
        SURFACING,
        TerminatingMission
    }
}
