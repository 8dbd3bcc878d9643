using System.Collections.Generic;

namespace App
{
    /// <summary>Итог сборки растра: путь к PNG, охват в местной СК и в WGS-84, сообщение.</summary>
    public sealed class MapBuildResult
    {
        public bool Ok { get; set; }
        public string Info { get; set; } = "";
        public string MapPath { get; set; } = "";
        public List<string> AdditionalPaths { get; set; } = new List<string>();
        public (double MinX, double MinY, double MaxX, double MaxY) MapExtent { get; set; }
        public (double SwLat, double SwLon, double NeLat, double NeLon) WgsExtent { get; set; }
    }
}
