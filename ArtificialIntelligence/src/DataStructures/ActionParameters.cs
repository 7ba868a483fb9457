/*
 * Bundles five independent action flags; a default instance has every flag false.
 */
namespace ArtificialIntelligence.DataStructures
{
    public struct ActionParameters
    {
        public bool drawGun;
        public bool duck;
        public bool shoot;
        public bool probeShoot;
        public bool reload;
    }
}
