namespace LANNOLOR.Mike1D.AmeliaBridge
{
    /// <summary>
    /// Run engine modes, as the configuration item RunEngineMode numbers them.
    /// </summary>
    public enum MUSimulationOption
    {
        /// <summary>
        /// Hydrodynamic network only.
        /// </summary>
        HD,

        /// <summary>
        /// Rainfall-runoff only.
        /// </summary>
        RR,

        /// <summary>
        /// Hydrodynamic network and rainfall-runoff together.
        /// </summary>
        HDwithRR
    }
}
