namespace QualeNix.Generation;

/// <summary>La forma de la grada de un estadio.</summary>
public enum StandsShape
{
    /// <summary>Una tribuna recta tras el home.</summary>
    Grandstand,
    /// <summary>Un arco de home a las dos bandas.</summary>
    Arc,
    /// <summary>Una herradura que rodea también los jardines.</summary>
    Horseshoe,
}
