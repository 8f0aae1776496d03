/*
 * Wraps a UnityEngine.Bounds with an Empty flag so a box can start with no points. While the flag
 * is set, the stored Bounds is ignored and the first Encapsulate replaces it instead of growing
 * it, so the default box at the origin is not included.
 */
using UnityEngine;

namespace DORRATEC.Unity
{
	public class DORRATECBounds
	{
		private Bounds itsBounds;
		private bool itsEmpty;

		public DORRATECBounds()
		{
			itsEmpty = true;
		}

		public DORRATECBounds(Bounds theBounds)
		{
			itsEmpty = false;
			itsBounds = theBounds;
		}

		/// <summary>
		/// A null Bounds? gives an empty instance, as does the implicit conversion from a null
		/// value.
		/// </summary>
		public DORRATECBounds(Bounds? theBounds)
		{
			itsEmpty = !theBounds.HasValue;
			if (theBounds.HasValue) itsBounds = theBounds.Value;
		}

		public DORRATECBounds(Vector3 thePoint)
		{
			itsEmpty = false;
			itsBounds = new Bounds(thePoint, new Vector3(0, 0, 0));
		}

		public DORRATECBounds(Vector3 thePoint, Vector3 theSize)
		{
			itsEmpty = false;
			itsBounds = new Bounds(thePoint, theSize);
		}

		public Bounds bounds
		{
			get { return itsBounds; }
		}

		public bool Empty
		{
			get { return itsEmpty; }
		}

		public Vector3 center
		{
			get { return itsBounds.center; }
		}

		public Vector3 size
		{
			get { return itsBounds.size; }
		}

		public  Vector3 extents
		{
			get { return itsBounds.extents; }
		}

		public void Encapsulate(DORRATECBounds theBounds)
		{
			if (!theBounds.Empty)
			{
				if (itsEmpty)
					itsBounds = theBounds.bounds;
				else
					itsBounds.Encapsulate(theBounds.bounds);
				itsEmpty = false;
			}
		}

		/// <summary>
		/// Example: starting empty, the point (1,2,3) gives center (1,2,3) and size zero; adding
		/// (3,2,3) then gives center (2,2,3) and size (2,0,0).
		/// </summary>
		public void Encapsulate(Vector3 thePoint)
		{
			if (itsEmpty)
				itsBounds = new Bounds(thePoint, new Vector3(0, 0, 0));
			else
				itsBounds.Encapsulate(thePoint);
			itsEmpty = false;
		}

		/// <summary>
		/// Only the flag changes; bounds still returns the old box until the next Encapsulate.
		/// </summary>
		public void Clear()
		{
			itsEmpty = true;
		}
		public static implicit operator DORRATECBounds(Bounds? theBounds)
		{
			return new DORRATECBounds(theBounds);
		}
		public static implicit operator DORRATECBounds(Bounds theBounds)
		{
			return new DORRATECBounds(theBounds);
		}

		/// <summary>
		/// Returns the stored box even when Empty is true.
		/// </summary>
		public static explicit operator Bounds(DORRATECBounds theBounds)
		{
			return theBounds.bounds;
		}
		
	}
}
