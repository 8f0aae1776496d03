/// <summary>
/// Tags verwalten.
/// </summary>
public interface KGFITaggable {
	/// <summary>
	/// Implementers return their tags as an array of strings.
	/// </summary>
	string[] GetTags();
}
