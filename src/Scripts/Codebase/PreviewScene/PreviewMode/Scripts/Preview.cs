/*
 * Declares an internal three-member ColorMode enum for the preview namespace.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Preview;
using Object = UnityEngine.Object;

namespace Walkthrough2D.Preview {
	internal enum ColorMode { GarroLix, JSON, Area };
}
