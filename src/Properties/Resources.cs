using System.Drawing;

namespace RtkInjectPlugin.Properties
{
    /// <summary>
    /// The status icons, embedded in the assembly. The art is a placeholder: plain 20x20 squares.
    /// </summary>
    internal static class Resources
    {
        internal static readonly Bitmap sat_grey = Load("sat_grey"), sat_red = Load("sat_red"), sat_green = Load("sat_green");

        static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("RtkInjectPlugin.Properties." + name + ".png"));
        }
    }
}
