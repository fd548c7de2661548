using System.Drawing;

namespace FaceCooperation.Properties
{
    /// <summary>
    /// The pictures of the pairing dialog's steps; blank until the artwork is added.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Paring_CrAndCard
        {
            get { return new Bitmap(228, 189); }
        }

        internal static Bitmap Paring_PcAndCr
        {
            get { return new Bitmap(228, 188); }
        }
    }
}
