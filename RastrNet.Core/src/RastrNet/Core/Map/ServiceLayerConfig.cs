/*
 * Per-service layer settings: a list of custom layers, plus selected layer keys and merge flags
 * keyed by service name, ignoring case.
 */
using System;
using System.Collections.Generic;
using RastrNet.Core.Models;

namespace RastrNet.Core.Map {
	public sealed class ServiceLayerConfig
	{
		public List<CustomWmsLayer> Layers = new List<CustomWmsLayer>();
		public Dictionary<string, List<string>> Selected = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, bool> Merge = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
	}
}
