/*
 * Exposes an embedded icon resource, building a new Icon from the assembly's manifest resource
 * stream on every read of the property.
 */
using System.Drawing;

namespace Tornetec.Properties
{
    internal static class Resources
    {
        internal static Icon Discovery_2
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("Tornetec.Properties.Discovery_2.ico")); }
        }
    }
}
