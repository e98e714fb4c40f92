// Stand-in for UnityEngine.Terrain (engine not available here): the stand-in scenes have no terrain to draw.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>();
        public bool drawHeightmap { get; set; } = true;
    }
}
