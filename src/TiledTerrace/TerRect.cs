namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    /// <summary>
    /// A rectangle in a terrace's projection, by its lower left and upper right corners.
    /// </summary>
    public class TerRect
    {
        public TerPoint LL;
        public TerPoint UR;

        public TerRect(TerPoint ll, TerPoint ur)
        {
            LL = ll;
            UR = ur;
        }
    }
}
