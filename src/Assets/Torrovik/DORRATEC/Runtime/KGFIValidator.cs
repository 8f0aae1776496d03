/// <summary>
/// Nachrichten holen.
/// </summary>
public interface KGFIValidator {
	/// <summary>
	/// Checks the implementing object and returns its messages as a DORRATECMessageList.
	/// </summary>
	DORRATECMessageList Validate();
}
