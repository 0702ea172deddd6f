using System.Drawing;
using System.Resources;

namespace AssinadorWF.Properties
{
    internal static class Resources
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("AssinadorWF.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap DravoRo => (Bitmap)resourceMan.GetObject("DravoRo");
        internal static Bitmap DRABETRO => (Bitmap)resourceMan.GetObject("DRABETRO");
        internal static Bitmap loading => (Bitmap)resourceMan.GetObject("loading");
        internal static Bitmap _checked => (Bitmap)resourceMan.GetObject("checked");
        internal static Bitmap cancel => (Bitmap)resourceMan.GetObject("cancel");
    }
}
