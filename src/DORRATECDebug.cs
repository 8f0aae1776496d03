/*
 * Sends log messages to Unity's console. LogDebug, Log and LogWarning are Conditional on DEBUG, so
 * calls to them are dropped from builds without that symbol, while LogError always logs.
 */
namespace DORRATEC
{
    public static class DORRATECDebug
    {
        [System.Diagnostics.Conditional("DEBUG")]
        public static void LogDebug(string theMessage)
        {
            UnityEngine.Debug.Log(theMessage);
        }

		[System.Diagnostics.Conditional("DEBUG")]
		public static void Log(string theMessage)
		{
			UnityEngine.Debug.Log(theMessage);
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public static void LogWarning(string theMessage)
		{
			UnityEngine.Debug.LogWarning(theMessage);
		}

		public static void LogError(string theMessage)
		{
			UnityEngine.Debug.LogError(theMessage);
		}
    }
}
