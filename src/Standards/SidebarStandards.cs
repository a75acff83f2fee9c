/*
 * Looks up three area groups by exact name (net internal, gross internal and gross external) when
 * the object is built and exposes each one's total area, giving 0 for a name that was not found.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule {
	/// <summary>
	/// Defines the standard methodology of area calculation in the Sidebar
	/// </summary>
	public sealed class StandardArea {
		AreaGroup _nia;
		AreaGroup _gia;
		AreaGroup _gea;
		
		public float NIA => TryGetArea(_nia);
		public float GIA => TryGetArea(_gia);
		public float GEA => TryGetArea(_gea);
		
		private System.Collections.Generic.IEnumerable<AreaGroup> areas;

		/// <summary>
		/// The sequence is kept and walked once per name, so a lazily evaluated sequence is
		/// evaluated three times here.
		/// </summary>
		public static StandardArea GetStandardArea(System.Collections.Generic.IEnumerable<AreaGroup> areas) {
			StandardArea standard = new StandardArea {
				areas = areas
			};

			standard._nia = standard.Find("Net Internal Area");
			standard._gia = standard.Find("Gross Internal Area");
			standard._gea = standard.Find("Gross External Area");

			return standard;
		}

		float TryGetArea(AreaGroup area) {
			if (area == null) {
				return 0;
			}

			return area.totalArea;
		}

		/// <summary>
		/// The first non-null group whose areaName matches exactly wins; with no match an error is
		/// logged and null is returned, which TryGetArea turns into 0.
		/// </summary>
		private AreaGroup Find(string name) {
			foreach (var area in areas) {
				if (area == null) continue;
				
				if (area.areaName == name)
					return area;
			}

			Utils.LogError($"{name} not found as Standard Area");
			return null;
		}
	}
}
