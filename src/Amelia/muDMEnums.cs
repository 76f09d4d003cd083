namespace LANNOLOR.Mike1D.Amelia
{
  /// <summary>
  /// Raw Cross Section Data Types
  /// </summary>
  public enum muDMCrossSectionRawDataType
  {
    /// <summary>
    /// Closed data, left and right points should be filled
    /// </summary>
    HWClosed,
    /// <summary>
    /// Open data, left and right points should be NULL.
    /// </summary>
    HWOpen,
    /// <summary>
    /// Closed data, left and right points should be filled
    /// </summary>
    XZClosed,
    /// <summary>
    /// Open data, left and right points should be NULL.
    /// </summary>
    XZOpen,
    /// <summary>
    /// Closed data, left and right points should be filled
    /// </summary>
    ProcessedClosed,
    /// <summary>
    /// Open data, left and right points should be NULL.
    /// </summary>
    ProcessedOpen,
    /// <summary>
    /// Its open or closed treatment of left and right points is not stated here, unlike the other
    /// members.
    /// </summary>
    XZRMOpen
  }

  /// <summary>
  /// Cross section geometry types.
  /// </summary>
  public enum muDMLinkCrossSectionType
  {
    /// <summary>
    /// Circular sections
    /// </summary>
    Circular,
    /// <summary>
    /// Natural sections, with or without bridge piers
    /// </summary>
    CRS,
    /// <summary>
    /// Rectangular sections.
    /// </summary>
    Rectangular,
    /// <summary>
    /// Oshape sections.
    /// </summary>
    Oshape,
    /// <summary>
    /// Eggshape section.
    /// </summary>
    EggShape,
    /// <summary>
    /// Irregular natural sections, with or without bridge piers.
    /// </summary>
    CRSIrregular
  }
}
