/*
 * One raster image found in a group: its entity id, its file name without extension, and the name
 * of the group it came from.
 */
namespace App.Map
{
    public class GroupEntry
    {
        public Teigha.DatabaseServices.ObjectId EntityId;
        public string FileName = "";
        public string GroupKey = "";

        public override string ToString() => GroupKey + ": " + FileName;
    }
}
