// Stand-in for Unity's UnityEngine assembly: only what DORRATEC calls (Debug, Vector3, Bounds).
// In a Unity project the real engine takes its place.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		/// <summary>
		/// This stub prints the message as plain text to standard output, whereas Unity records it
		/// in its console and log with a stack trace.
		/// </summary>
		public static void Log(object theMessage)
		{
			Console.WriteLine(theMessage);
		}

		/// <summary>
		/// Warnings and errors go to standard error here, with no severity level attached, unlike
		/// Unity's console entries.
		/// </summary>
		public static void LogWarning(object theMessage)
		{
			Console.Error.WriteLine(theMessage);
		}

		public static void LogError(object theMessage)
		{
			Console.Error.WriteLine(theMessage);
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float theX, float theY, float theZ)
		{
			x = theX;
			y = theY;
			z = theZ;
		}
	}

	public struct Bounds
	{
		private Vector3 itsMin;
		private Vector3 itsMax;

		public Bounds(Vector3 theCenter, Vector3 theSize)
		{
			itsMin = new Vector3(theCenter.x - theSize.x / 2, theCenter.y - theSize.y / 2, theCenter.z - theSize.z / 2);
			itsMax = new Vector3(theCenter.x + theSize.x / 2, theCenter.y + theSize.y / 2, theCenter.z + theSize.z / 2);
		}

		public Vector3 center
		{
			get { return new Vector3((itsMin.x + itsMax.x) / 2, (itsMin.y + itsMax.y) / 2, (itsMin.z + itsMax.z) / 2); }
		}

		public Vector3 size
		{
			get { return new Vector3(itsMax.x - itsMin.x, itsMax.y - itsMin.y, itsMax.z - itsMin.z); }
		}

		public Vector3 extents
		{
			get { return new Vector3(size.x / 2, size.y / 2, size.z / 2); }
		}

		public void Encapsulate(Vector3 thePoint)
		{
			itsMin = new Vector3(Math.Min(itsMin.x, thePoint.x), Math.Min(itsMin.y, thePoint.y), Math.Min(itsMin.z, thePoint.z));
			itsMax = new Vector3(Math.Max(itsMax.x, thePoint.x), Math.Max(itsMax.y, thePoint.y), Math.Max(itsMax.z, thePoint.z));
		}

		public void Encapsulate(Bounds theBounds)
		{
			Encapsulate(theBounds.itsMin);
			Encapsulate(theBounds.itsMax);
		}
	}
}
