/*
 * Computes an opening's width and height from per-axis sizing rules, and defines the records used
 * to describe an opening's dimensions. AssignTarget stores an opening and its Axes in static
 * fields that GetWidth and GetHeight then read, so it must be called first and every caller shares
 * that one target. Each axis holds a value and a protocol. With DEFAULT the value is returned as
 * is, a height ratio multiplies the wall's internal height, and a width ratio multiplies the
 * computed height.
 */
using System;
using UnityEngine;

public static class SizeEvaluator
{
	/// <summary>
	/// Shared by all callers and set together with axes in AssignTarget; null until then.
	/// </summary>
	private static Opening opening;
	private static Axes axes;

	public static string UNIT_METER = " m";

	/// <summary>
	/// One axis setting: with DEFAULT the value is an absolute size, and with a ratio protocol it
	/// is a factor applied to another length.
	/// </summary>
	[Serializable]
    internal class SizeComponent
    {
		[SerializeField]
        private float _value;
		[SerializeField]
        private SIZE_PROTOCOL _protocol;

		public float value { get { return _value; } }
		public SIZE_PROTOCOL protocol { get { return _protocol; } }

		internal SizeComponent(float value, SIZE_PROTOCOL protocol)
        {
			this._value = value;
			this._protocol = protocol;
        }
    }

	public sealed class Value
    {
		public float value { get; private set; }
		public float min { get; private set; }
		public float max { get; private set; }
		public SIZE tag { get; private set; }

		/// <summary>
		/// Stores the numbers as given; nothing here checks that value lies between min and max.
		/// </summary>
		public static Value CreateSize(SIZE tag, float value, float min, float max)
        {
			return new Value() { tag = tag, value = value, min = min, max = max };
        }
	}

	public sealed class Properties
	{
         
        public Value height { get; set; }
        public Value width { get; set; }
        public Value depth { get; set; }
        public Value top { get; set; }
        public Value bottom { get; set; }
        public Value left { get; set; }
        public Value right { get; set; }
        public Value plasterDimension;

		public void CreateHeight(SIZE key, float value, float min, float max)
        {
			this.height = Value.CreateSize(key, value, min, max);
		}

		public void CreateWidth(SIZE key, float value, float min, float max)
        {
			this.width = Value.CreateSize(key, value, min, max);
		}

		public void CreateDepth(SIZE key, float value, float min, float max)
        {
			this.depth = Value.CreateSize(key, value, min, max);
		}

		public void CreateTop(SIZE key, float value, float min, float max)
        {
			this.top = Value.CreateSize(key, value, min, max);
		}

		public void CreateBottom(SIZE key, float value, float min, float max)
        {
			this.bottom = Value.CreateSize(key, value, min, max);
		}

		public void CreateLeft(SIZE key, float value, float min, float max)
        {
			this.left = Value.CreateSize(key, value, min, max);
		}

		public void CreateRight(SIZE key, float value, float min, float max)
        {
			this.right = Value.CreateSize(key, value, min, max);
		}

		public void CreatePlasterDimension(SIZE key, float value, float min, float max)
        {
			this.plasterDimension = Value.CreateSize(key, value, min, max);
		}
	}


	[Serializable]
    public sealed class Axes
    {
        [SerializeField]
        private SizeComponent _horizontal;
        [SerializeField]
        private SizeComponent _vertical;

        internal SizeComponent horizontal { get { return _horizontal; } }
        internal SizeComponent vertical  { get { return _vertical ;} }

        /// <summary>
        /// Both axes use DEFAULT, so the height and width getters return these two numbers
        /// unchanged.
        /// </summary>
        public static Axes CreateDefaultAxes(float defaultWidth, float defaultHeight)
        {
			return new Axes()
            {
                _vertical = new SizeComponent( defaultHeight, SIZE_PROTOCOL.DEFAULT),
                _horizontal = new SizeComponent( defaultWidth, SIZE_PROTOCOL.DEFAULT),
            };
        }

		/// <summary>
		/// Example: RATIO_FROM_WALL with value 0.5 on a wall whose internalHeight is 2.4 gives 1.2.
		/// RATIO_FROM_OTHER is not handled for height and throws.
		/// </summary>
		public float GetHeight(Wall wall)
        {
			SIZE_PROTOCOL vert_protocol = vertical.protocol;
			float vert_value = vertical.value;

			switch (vert_protocol)
            {
				case SIZE_PROTOCOL.RATIO_FROM_WALL:  return wall.internalHeight * vert_value;
				case SIZE_PROTOCOL.DEFAULT:			return vert_value;
				default: throw new InvalidOperationException("Invalid Sizing for Height, Implement expected behavior");
            }
        }

	}


	public enum SIZE
	{
		WIDTH,
		HEIGHT,
		DEPTH,
		TOPDISTANCE,
		BOTTOMDISTANCE,
		LEFTSIDEDISTANCE,
		RIGHTSIDEDISTANCE,
		PLASTERDIMENSION,
		NONE
	}


	internal enum SIZE_PROTOCOL
	{
		DEFAULT,
		RATIO_FROM_WALL,
		RATIO_FROM_OTHER
	}

	public static void AssignTarget(Opening targetOpening, Axes targetdata)
    {
        opening = targetOpening;
        axes = targetdata;
    }


	/// <summary>
	/// Width may depend on height but not the reverse, so the two never call each other. Example:
	/// RATIO_FROM_OTHER with 0.75 and a height of 1.2 gives 0.9. RATIO_FROM_WALL throws here.
	/// </summary>
	public static float GetWidth()
    {
		SIZE_PROTOCOL horiz_protocol = axes.horizontal.protocol;
		float horiz_value = axes.horizontal.value;
		
        switch (horiz_protocol)
        {
            case SIZE_PROTOCOL.RATIO_FROM_OTHER:    return GetHeight() * horiz_value;
            case SIZE_PROTOCOL.DEFAULT:			return horiz_value;
            default: throw new InvalidOperationException("Invalid Sizing for Width, Implement expected behavior");
        }
    }

	/// <summary>
	/// Reads the assigned opening's wall, so both AssignTarget arguments must be set first.
	/// </summary>
	public static float GetHeight()
    {
		return axes.GetHeight(opening.wall);
    }

}
