/// <summary>
/// Vertikale Ausrichtungsvariante.
/// </summary>
public enum DORRATECAlignmentVertical {
	/// <summary>
	/// Oben.
	/// </summary>
	Top,
	/// <summary>
	/// Zentriert.
	/// </summary>
	Middle,
	/// <summary>
	/// Unten.
	/// </summary>
	Bottom
}

/// <summary>
/// Horizontale Ausrichtungsvariante.
/// </summary>
public enum DORRATECAlignmentHorizontal {
	/// <summary>
	/// Links.
	/// </summary>
	Left,
	/// <summary>
	/// Zentriert.
	/// </summary>
	Middle,
	/// <summary>
	/// Rechts.
	/// </summary>
	Right
}
