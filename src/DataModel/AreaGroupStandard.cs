using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule {
	/// <summary>
	/// Converts a metric measurement into other units.
	/// Meters can be fractional so it's hopefully better to convert from square meters
	/// </summary>
	public sealed class ConvertibleValue {
		public float metricValue { get; private set; }

		/// <summary>
		/// Just a pretty label, won't apply type of unit measurement
		/// This is default to display two decimals and smaller units as m² 
		/// </summary>
		public string valueAsLabel => metricValue.ToString("0.00") + "m²";

		public static ConvertibleValue Create(float metricValue) {
			return new ConvertibleValue {
				metricValue = metricValue
			};
		}
	}

	public sealed class FilteredArea : AreaGroupStrategy {
		public AreaGroup sourceArea { get; private set; }

		public override AreaMesh[] allMeshes { get; protected set; }

		internal FilteredArea(AreaGroup group, AreaMesh[] meshes) {
			this.sourceArea = group;
			this.allMeshes = meshes;

			for (int i = 0; i < allMeshes.Length; i++) {
				allMeshes[i].GenerateMesh();
			}
		}

		static HashSet<AreaMesh> added = new HashSet<AreaMesh>();

		public void Add(IEnumerable<AreaMesh> newMeshes) {
			added.AddRange(this.allMeshes);
			added.AddRange(newMeshes);
			this.allMeshes = added.ToArray();

			added.Clear();
		}

		/// <summary>
		/// Always return metric value of square meter
		/// </summary>
		public static ConvertibleValue GetTotal(IEnumerable<FilteredArea> filteredAreas) {
			float accum = 0;

			foreach (var area in filteredAreas) {
				accum += area.totalArea;
			}

			return ConvertibleValue.Create(accum);
		}
	}

	/// <summary>
	/// Manage to filter only areas that has meshes in Root hierarchy of the structures
	/// then group them by layer
	/// </summary>
	public sealed class AreasInStoreys {
		public static readonly List<FilteredArea> EMPTY = new List<FilteredArea>();
		
		/// <summary>
		/// This is just a reference for a tool tip showing
		/// </summary>
		public AreaMesh[] allMeshes { get; private set; }

		/// <summary>
		/// Areas has to be reset every time where Storey changes. This aims to hold result of a Layer and its Areas
		/// </summary>
		public FilteredArea[] showableAreas { get; private set; }

		public LayerGroup[] showableLayers { get; private set; }

		public static AreasInStoreys FindFrom(List<W2DStructure> storeys) {
			HashSet<Storey> targetStoreys = new HashSet<Storey>();

			foreach (var storey in storeys) {
				var target = storey.target.GetComponentInChildren<Storey>();

				if (target == null) {
					continue;
				}

				targetStoreys.Add(target);
			}

			return Find(targetStoreys.ToArray());
		}

		static HashSet<AreaMesh> temporaryMeshSet = new HashSet<AreaMesh>();
		static List<FilteredArea> temporaryAreaList = new List<FilteredArea>();
		static HashSet<LayerGroup> temporaryLayerSet = new HashSet<LayerGroup>();

		Dictionary<string, List<FilteredArea>> layerAreaMap = new Dictionary<string, List<FilteredArea>>();

		private static AreasInStoreys Find(params Storey[] storeys) {
			AreasInStoreys areas = new AreasInStoreys();

			foreach (var storey in storeys) {
				areas.FindRelatedAreaElement(storey);
			}

			areas.AssignResult();

			return areas;
		}

		/// <summary>
		/// Please note that layers from another storey can be in but these are included only with filter
		/// </summary>
		public LayerGroup GetLayer(string layerName) {
			if (string.IsNullOrEmpty(layerName)) {
				return null;
			}

			foreach (var layer in showableLayers) {
				if (layer.shownName == layerName) {
					return layer;
				}
			}

			return null;
		}

		public List<FilteredArea> GetAreasToShow(string layerName) {
			if (layerName == null) {
				Utils.LogError("Null layer");
				return EMPTY;
			}

			if (layerAreaMap.TryGetValue(layerName, out var areas)) {
				return areas;
			}

			return EMPTY;
		}

		private void FindRelatedAreaElement(Storey storey) {
			if (storey == null) {
				return;
			}

			var areas = MainSystem.areaGroups.aliveGroups.OrderBy(o => o.areaType != null ? o.areaType.orderId : int.MaxValue).ToList();
			foreach (var area in areas) {
				var meshes = area.FindAreaMeshesInStorey(storey);

				if (meshes.Length == 0) {
					continue;
				}

				var storeyArea = new FilteredArea(area, meshes);

				if (storeyArea.totalArea <= 0.001f) {
					continue;
				}

				var layer = area.layerGroup;

				temporaryLayerSet.Add(layer);
				temporaryAreaList.Add(new FilteredArea(area, meshes));
				temporaryMeshSet.AddRange(meshes);

				if (!layerAreaMap.TryGetValue(layer.shownName, out var areasInLayer)) {
					areasInLayer = new List<FilteredArea>();
					layerAreaMap.Add(layer.shownName, areasInLayer);
				}

				var sameExistAreaFromLast = areasInLayer.Find(area => area.sourceArea == storeyArea.sourceArea);

				if (sameExistAreaFromLast != null) {
					sameExistAreaFromLast.Add(storeyArea.allMeshes);
				}
				else {
					areasInLayer.Add(storeyArea);
				}
			}
		}

		private void AssignResult() {
			this.allMeshes = temporaryMeshSet.ToArray();
			temporaryMeshSet.Clear();

			showableAreas = temporaryAreaList.ToArray();
			temporaryAreaList.Clear();

			showableLayers = temporaryLayerSet.ToArray();
			temporaryLayerSet.Clear();
		}
	}
}
