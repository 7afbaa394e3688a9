// Stand-in for ThinkGeo Map Suite: only the members this project calls.
namespace ThinkGeo.MapSuite.Core
{
    public enum DrawingLevel
    {
        LevelThree
    }
}
