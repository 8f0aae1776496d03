/// <summary>
/// Contract for objects that render themselves and report a name and visibility flag.
/// </summary>
public interface KGFIControl {
	void Render();
	string GetName();
	bool IsVisible();
}
