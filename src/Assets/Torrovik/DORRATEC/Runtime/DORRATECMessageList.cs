/// <summary>
/// Liste von Nachrichten.
/// </summary>
public class DORRATECMessageList : System.Collections.Generic.List<string> {
}
