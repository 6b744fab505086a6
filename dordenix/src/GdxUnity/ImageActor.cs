using Gdx;

namespace GdxUnity
{
    /// <summary>
    /// An actor drawn by the Image on its object.
    /// </summary>
    public class ImageActor : Actor
    {
    }
}
