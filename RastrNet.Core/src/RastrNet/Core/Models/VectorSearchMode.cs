/*
 * Three search modes: by Cn, by point, or by bounding box.
 */
namespace RastrNet.Core.Models
{
    public enum VectorSearchMode
    {
        ByCn,
        ByPoint,
        ByBBox
    }
}
