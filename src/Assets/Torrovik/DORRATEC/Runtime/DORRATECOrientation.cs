/// <summary>
/// Ausrichtung.
/// </summary>
public enum DORRATECOrientation {
	/// <summary>
	/// Horizontal.
	/// </summary>
	Horizontal,
	/// <summary>
	/// Vertikal.
	/// </summary>
	Vertical,
}
