/*
 * Exposes the base structure as T, and creates it with T's parameterless constructor during
 * initialization.
 */
using System;

namespace Walkthrough2D
{
	public abstract class W2DController<T> : W2DController where T : W2DStructure, new()
	{
		public new T structure
		{
			get { return base.structure as T; }
			set { base.structure = value; }
		}

		protected override void InitializeStructure()
		{
			structure = Activator.CreateInstance<T>();
		}
	}
}
