// Stand-in for a Nordic Rugs catalogue entry.
namespace NordicRugs
{
    public class Rug
    {
        public string PrefabName { get; set; }
        public float Width { get; set; }
        public float Length { get; set; }
    }
}
