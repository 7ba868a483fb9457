// Stand-in for the FMOD low-level API (namespace FMOD): the 3D attribute structs the game passes to events.
namespace FMOD
{
    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
    }
}
